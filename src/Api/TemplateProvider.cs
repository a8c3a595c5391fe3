/*
 * Server access for templates with a local fallback, in the same shape as the pictogram provider.
 * Each public call first pushes pending local template changes through SyncService, then calls the
 * API. Successful writes mirror the result into TemplateService with the flag false. On any
 * exception ConnectionManager is told the connection was lost, and the local store is either
 * written with the flag true or read instead.
 */
using ObriZa.Api.Shared;
using ObriZa.Entities;
using ObriZa.LocalStorage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriZa.Api;

public static class TemplateProvider
{
    /// <summary>
    /// The sync result is ignored, so the request that follows runs even when the push failed.
    /// </summary>
    private static async Task SyncLocalChanges()
    {
        using var _ = ObriZa.Diagnostics.PerfMetrics.Measure("provider.template.synclocal");
        var syncService = new SyncService();

        var modifiedTemplates = TemplateService.GetAllModifiedTemplates();

        var elementsToDeleteIds = TemplateService.GetAllDeletedTemplateIds();
        await syncService.SyncEntities("templates", elementsToDeleteIds, modifiedTemplates);
    }

    public static async Task CreateOrUpdate(Template template)
    {
        await SyncLocalChanges();

        try
        {
            // Unlike pictograms, a template is sent on its own to its id path.
            await ApiClient.PutAsync<object>($"templates/{template.Id}", template);
            Console.WriteLine($"Template {template.Id} updated successfully.");
            TemplateService.UpdateTemplate(template, false);
        }
        catch
        {
            // Any exception from the try lands here, including one thrown by the local update
            // after a successful PUT.
            ConnectionManager.Instance.HandleConnectionLost();
            Console.WriteLine($"Error updating template {template.Id}");
            TemplateService.UpdateTemplate(template, true);
        }
    }

    public static async Task<List<Template>> GetAll()
    {
        using var _total = ObriZa.Diagnostics.PerfMetrics.Measure("provider.template.getall.total");
        await SyncLocalChanges();

        try
        {
            List<Template> templates;
            using (ObriZa.Diagnostics.PerfMetrics.Measure("provider.template.getall.api"))
            {
                templates = await ApiClient.GetAsync<List<Template>>("templates");
            }
            using (ObriZa.Diagnostics.PerfMetrics.Measure("provider.template.getall.local.set"))
            {
                TemplateService.SetTemplates(templates);
            }
            return templates;
        }
        catch
        {
            ConnectionManager.Instance.HandleConnectionLost();
            Console.WriteLine("Error occurred.");
            using (ObriZa.Diagnostics.PerfMetrics.Measure("provider.template.getall.local.fallback"))
            {
                return TemplateService.GetAllTemplates();
            }
        }
    }

    public static async Task DeleteTemplate(string templateId)
    {

        await SyncLocalChanges();

        try
        {
            // Deletes through the id path rather than the batch endpoint that SyncService uses for
            // pending deletions.
            await ApiClient.DeleteAsync($"templates/{templateId}");
            TemplateService.DeleteTemplate(templateId, false);
            Console.WriteLine($"Template {templateId} deleted successfully.");
        }
        catch
        {
            ConnectionManager.Instance.HandleConnectionLost();

            TemplateService.DeleteTemplate(templateId, true);
            Console.WriteLine($"Error deleting template {templateId}");
        }
    }
}
