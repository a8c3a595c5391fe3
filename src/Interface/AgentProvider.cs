/*
 * Keeps agents in step between the server API and the local store, and falls back to the local
 * store when a request fails. Each public method first pushes the locally pending deletions and
 * edits as one batch, then makes its own request. On success the local copy is written normally.
 * On failure the connection manager is told the link is lost, and the change is written locally
 * with the true flag, so it stays a pending change for a later push.
 */
using ObriZa.Diagnostics;
using ObriZa.Api;
using ObriZa.Api.Shared;
using ObriZa.Entities;
using ObriZa.LocalStorage;

namespace ObriZa.Interface
{
    public class AgentProvider
    {
        private static async Task SyncLocalChanges()
        {
            using var _ = PerfMetrics.Measure("provider.agent.synclocal");
            var syncService = new SyncService();
            // Both lists are read before the awaited batch call, and only these same entries are
            // rewritten once the server accepts it.
            var modifiedAgents = AgentService.GetAllModifiedAgents();
            var deletedAgentIds = AgentService.GetAllDeletedAgentIds();

            // As for projects: once the server accepted the batch the rows are no longer pending.
            if (await syncService.SyncEntities("agents", deletedAgentIds, modifiedAgents))
            {
                // When SyncEntities returns false nothing is touched, so the same batch is sent
                // again on the next call.
                foreach (var deletedAgentId in deletedAgentIds)
                    AgentService.DeleteAgent(deletedAgentId);

                foreach (var modifiedAgent in modifiedAgents)
                    AgentService.UpdateAgent(modifiedAgent);
            }
        }

        public static async Task CreateOrUpdate(Agent agent)
        {
            // Queued offline changes go to the server before this agent's own PUT is sent.
            await SyncLocalChanges();

            try
            {
                // The whole agent object is the request body.
                await ApiClient.PutAsync<object>($"agents/{agent.Id}", agent);
                Console.WriteLine($"Agent {agent.Id} updated successfully.");
                AgentService.UpdateAgent(agent);
            }
            catch
            {
                Console.WriteLine($"Error updating agent {agent.Id}.");
                ConnectionManager.Instance.HandleConnectionLost();
                AgentService.UpdateAgent(agent, true);
            }
        }

        public static async Task<List<Agent>> GetAll()
        {
            using var _total = PerfMetrics.Measure("provider.agent.getall.total");
            await SyncLocalChanges();
            try
            {
                List<Agent> result;
                using (PerfMetrics.Measure("provider.agent.getall.api"))
                {
                    result = await ApiClient.GetAsync<List<Agent>>($"agents");
                }

                using (PerfMetrics.Measure("provider.agent.getall.local.set"))
                {
                    // Stores the server list locally, so the catch below can return it later
                    // without a connection.
                    AgentService.SetAgents(result);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception in the try lands here, including one from SetAgents after a
                // successful GET, and the local list is returned instead.
                ConnectionManager.Instance.HandleConnectionLost();
                Console.WriteLine($"Error occurred: agents");
                using (PerfMetrics.Measure("provider.agent.getall.local.fallback"))
                {
                    return AgentService.GetAllAgents();
                }
            }
        }

        public static async Task DeleteAgent(string agentId)
        {
            await SyncLocalChanges();
            try
            {
                await ApiClient.DeleteAsync($"agents/{agentId}");
                AgentService.DeleteAgent(agentId);
            }
            catch (Exception)
            {
                ConnectionManager.Instance.HandleConnectionLost();
                Console.WriteLine($"Error deleting agent {agentId}.");
                // The true flag records the deletion as pending, so the next SyncLocalChanges
                // sends it with the batch.
                AgentService.DeleteAgent(agentId, true);
            }
        }
    }
}
