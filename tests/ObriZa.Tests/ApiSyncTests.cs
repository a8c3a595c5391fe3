using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObriZa.Api;
using ObriZa.DB;
using ObriZa.Entities;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using ObriZa.Tests.Support;
using Xunit;

namespace ObriZa.Tests;

// Login, the trash, sync and the background work against the backend stand-in, set up as Global.Startup does it
// (appsettings' ApiBasePath, the http client factory, the local database, ApiClient.Setup, the connection check).
public class ApiSyncTests : IAsyncLifetime
{
    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("apisync").FullName);
        Global.Config = new ObriZa.Config.AppConfig { CompanyName = "Bralatra", MapId = "grb_bsk", ApiBasePath = BackendServer.BaseUrl };
        Global.httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        Global.wmtsService = new WMTSService(Global.httpClientFactory);
        LocalDbEncryption.InitializeCipherDefaults();
        using (var db = new LocalDbContext()) db.Database.Migrate();
        LocalDb.Initialize();
        ApiClient.Setup();
        TokenRefresher.ForgetSessionCredentials();
        TokenRefresher.ResetSessionState();
        await ConnectionManager.Instance.CheckApiConnectionAsync();
    }

    public Task DisposeAsync() => Task.CompletedTask;

    private static string NewId() => Guid.NewGuid().ToString();

    // What another device would have put on the server: a project with one address and its plan.
    private static async Task<(string project, string address, string plan)> CreateOnServer(string street)
    {
        string projectId = NewId(), addressId = NewId(), planId = NewId();
        await ApiClient.PutAsync<object>($"projects/{projectId}", new { name = "Project " + street, number = "P-1", agentId = (string)null, isArchived = (bool?)false });
        await ApiClient.PutAsync<object>($"addresses/{addressId}", new { ProjectId = projectId, Street = street, Number = "1", PostCode = "9000", Municipality = "Gent", LotJson = "", L72X = 104000m, L72Y = 194000m, ActivePlanId = (string)null, ActivePlanSetAt = (DateTime?)null });
        var plan = new Plan { Id = planId, AddressId = addressId, Name = "Origineel", Data = [1, 2, 3, 4], CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        plan.CalcMD5();
        await ApiClient.PutAsync<dynamic>($"plans/{planId}", plan);
        return (projectId, addressId, planId);
    }

    [Fact]
    public async Task TryLogin_GoodPassword_SignsInWithTheServersTokenAndUser()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));

        Assert.Equal("admin", Global.Config.CurrentUser.Username);
        Assert.True(Global.Config.CurrentUser.isAdmin());
        Assert.Equal(3, Global.Config.BearerToken.Split('.').Length);
        Assert.True(await ApiClient.ProbeAuthenticatedAsync(TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public async Task TryLogin_WrongPassword_IsRefusedWithoutOfflineFallback()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        Global.Config.CurrentUser = null;
        Global.Config.BearerToken = null;

        Assert.Equal(AuthErrorCode.InvalidCredentials, await AuthInterface.TryLogin("admin", "fout"));
        Assert.Null(Global.Config.BearerToken);
    }

    [Fact]
    public async Task TryLogin_DeactivatedUser_UploadsPendingWorkThenLocksOut()
    {
        string projectId = NewId(), addressId = NewId();
        AddressService.UpdateAddress(new Address { Id = addressId, ProjectId = projectId, Street = "Laatste straat", Number = "9", PostCode = "2000", Municipality = "Antwerpen", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow }, true);
        ConfigService.SetByKey("lastPassword", "string", Encryption.Encrypt("gestopt"));

        Assert.Equal(AuthErrorCode.AccountDeactivated, await AuthInterface.TryLogin("gestopt", "gestopt"));

        Assert.Null(Global.Config.BearerToken);
        Assert.Null(Global.Config.CurrentUser);
        Assert.Equal("", ConfigService.GetByKey("lastPassword").Value);
        // The final sync ran with the token before the lockout: the offline address reached the server.
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        Assert.Contains(await ApiClient.GetAsync<List<Address>>($"addresses?projectId={projectId}"), a => a.Id == addressId && a.Street == "Laatste straat");
    }

    [Fact]
    public async Task RejectedToken_IsRenewedBySigningInAgainAndTheCallRetried()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        string good = Global.Config.BearerToken;
        Global.Config.BearerToken = good[..^4] + "AAAA"; // signature no longer matches: the server answers 401

        Assert.NotNull(await ApiClient.GetAsync<List<Project>>("projects"));

        Assert.Equal(3, Global.Config.BearerToken.Split('.').Length);
        Assert.NotEqual(good[..^4] + "AAAA", Global.Config.BearerToken);
        Assert.False(TokenRefresher.IsSessionExpired);
    }

    [Fact]
    public async Task TryLogin_ServerUnreachable_FallsBackToOfflineLoginUntilTheOfflinePeriodRunsOut()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("tekenaar", "tekenaar"));
        string onlineToken = Global.Config.BearerToken;

        // The server is gone: appsettings' address now leads nowhere.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        Global.Config.ApiBasePath = $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/";
        closed.Stop();
        ApiClient.Setup();
        Global.Config.BearerToken = null;

        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("tekenaar", "tekenaar"));
        Assert.Equal(onlineToken, Global.Config.BearerToken);
        Assert.Equal(AuthErrorCode.InvalidCredentials, await AuthInterface.TryLogin("tekenaar", "fout"));

        ConfigService.SetByKey("lastOnlineActivity", "dateTime", DateTime.UtcNow.AddDays(-6).ToString("o"));
        Assert.Equal(AuthErrorCode.OfflineExpired, await AuthInterface.TryLogin("tekenaar", "tekenaar"));
    }

    [Fact]
    public async Task AgentSavedOffline_IsUploadedWithItsLogoOnceTheServerAnswers_AndIsNoLongerPending()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        Global.Config.ApiBasePath = $"http://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/";
        closed.Stop();
        ApiClient.Setup();

        string id = NewId();
        await AgentProvider.CreateOrUpdate(new Agent { Id = id, Name = "Bouwbedrijf", Image = [1, 2] });
        await AgentProvider.CreateOrUpdate(new Agent { Id = id, Name = "Bouwbedrijf NV", Image = [3, 4] });

        Global.Config.ApiBasePath = BackendServer.BaseUrl;
        ApiClient.Setup();
        await AgentProvider.GetAll();

        var onServer = Assert.Single(await ApiClient.GetAsync<List<Agent>>("agents"), a => a.Id == id);
        Assert.Equal("Bouwbedrijf NV", onServer.Name);
        Assert.Equal([3, 4], onServer.Image);
        Assert.Empty(AgentService.GetAllModifiedAgents());
    }

    [Fact]
    public async Task ExecuteSynchronization_FullThenIncremental_BringsServerRowsInAndPushesLocalChangesUp()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        var first = await CreateOnServer("Kerkstraat");

        Assert.True(await SyncManager.ExecuteSynchronization(new Progress<int>()));

        Assert.NotNull(ProjectService.GetProjectById(first.project));
        Assert.Equal("Kerkstraat", AddressService.GetAddressById(first.address).Street);
        Assert.Equal([1, 2, 3, 4], Assert.Single(PlanService.GetAllAddressPlans(first.address)).Data);
        string lastFull = ConfigService.GetByKey("sync.lastFullAt").Value;
        Assert.False(string.IsNullOrEmpty(ConfigService.GetByKey("sync.changedSince").Value));

        var second = await CreateOnServer("Molenstraat");
        var edited = AddressService.GetAddressById(first.address);
        edited.Street = "Kerkplein";
        AddressService.UpdateAddress(edited, true);

        Assert.True(await SyncManager.ExecuteSynchronization(new Progress<int>()));

        Assert.Equal(lastFull, ConfigService.GetByKey("sync.lastFullAt").Value); // it was the incremental run
        Assert.NotNull(ProjectService.GetProjectById(second.project));
        Assert.Equal("Molenstraat", AddressService.GetAddressById(second.address).Street);
        Assert.Single(PlanService.GetAllAddressPlans(second.address));
        Assert.Contains(await ApiClient.GetAsync<List<Address>>($"addresses?projectId={first.project}"), a => a.Id == first.address && a.Street == "Kerkplein");
        Assert.Equal("Kerkplein", AddressService.GetAddressById(first.address).Street);
    }

    [Fact]
    public async Task ExecuteSynchronization_CursorTheServerRejects_FallsBackToFullSync()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        Assert.True(await SyncManager.ExecuteSynchronization(new Progress<int>()));
        string lastFull = ConfigService.GetByKey("sync.lastFullAt").Value;

        var later = await CreateOnServer("Stationsstraat");
        // A deletion cursor this server never handed out: answered 409.
        ConfigService.SetByKey("sync.deletedSince", "string", long.MaxValue.ToString());

        Assert.True(await SyncManager.ExecuteSynchronization(new Progress<int>()));

        Assert.NotEqual(lastFull, ConfigService.GetByKey("sync.lastFullAt").Value);
        Assert.True(long.Parse(ConfigService.GetByKey("sync.deletedSince").Value) < long.MaxValue);
        Assert.NotNull(AddressService.GetAddressById(later.address));
        Assert.Single(PlanService.GetAllAddressPlans(later.address));
    }

    [Fact]
    public async Task DeletedAddress_GoesToTheTrashWithItsPlanAndComesBackOnRestore()
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin("admin", "admin"));
        var made = await CreateOnServer("Veldstraat");
        Assert.True(await SyncManager.ExecuteSynchronization(new Progress<int>(), forceFull: true));

        await AddressProvider.DeleteAddress(made.address);

        Assert.Null(AddressService.GetAddressById(made.address));
        var trashed = Assert.Single(await AddressProvider.GetDeletedAsync(), d => d.Id == made.address);
        Assert.Contains("Veldstraat", trashed.Label);
        Assert.Contains(await PlanProvider.GetDeletedAsync(), p => p.Id == made.plan);
        Assert.False(await PlanProvider.RestoreAsync(made.plan)); // not while its address is in the trash

        Assert.True(await AddressProvider.RestoreAsync(made.address));

        Assert.Equal("Veldstraat", AddressService.GetAddressById(made.address).Street);
        Assert.Equal(made.plan, Assert.Single(PlanService.GetAllAddressPlans(made.address)).Id);
        Assert.DoesNotContain(await AddressProvider.GetDeletedAsync(), d => d.Id == made.address);
    }
}
