using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObriZa.Api;
using ObriZa.DB;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using ObriZa.Tests.Support;
using Xunit;

namespace ObriZa.Tests;

// Login and auto-login: WLogin and App are windows and cannot be built on Linux, so these tests make the calls
// WLogin.BInloggen_Click makes on success (AuthInterface.TryLogin, then ConfigService lastUsername and
// Encryption.Encrypt(password) as lastPassword) and the reads App.Application_Startup's auto-login makes.
public class LoginTests
{
    public LoginTests()
    {
        // The local database lives in LocalApplicationData, which on Linux follows XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("login").FullName);
        Global.Config = new ObriZa.Config.AppConfig { CompanyName = "Bralatra", ApiBasePath = BackendServer.BaseUrl };
        Global.httpClientFactory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        LocalDbEncryption.InitializeCipherDefaults();
        using (var db = new LocalDbContext()) db.Database.Migrate();
        LocalDb.Initialize();
        ApiClient.Setup();
    }

    private static async Task LoginAsWLogin(string username, string password)
    {
        Assert.Equal(AuthErrorCode.NoError, await AuthInterface.TryLogin(username, password));
        ConfigService.SetByKey("lastUsername", "string", username);
        ConfigService.SetByKey("lastPassword", "string", Encryption.Encrypt(password));
    }

    [Fact]
    public async Task StoredLogin_IsAcceptedByTheAutoLoginFastPath()
    {
        await LoginAsWLogin("admin", "admin");
        string token = Global.Config.BearerToken;
        Global.Config.CurrentUser = null;
        Global.Config.BearerToken = null;

        var settingUserName = ConfigService.GetByKey("lastUsername");
        var settingPassword = ConfigService.GetByKey("lastPassword");
        Assert.NotEqual("", settingPassword.Value);
        var (localToken, user, localStatus) = UserService.Login(settingUserName.Value, Encryption.Decrypt(settingPassword.Value));

        Assert.Equal(AuthErrorCode.NoError, localStatus);
        Assert.Equal(token, localToken);
        Assert.Equal("admin", user.Username);
        Assert.True(user.isAdmin());
    }

    [Fact]
    public async Task LogOut_LeavesNoPasswordForTheAutoLogin()
    {
        await LoginAsWLogin("admin", "admin");

        AuthInterface.LogOut();

        // App shows the login window instead of logging in when the stored password is blank.
        Assert.Equal("", ConfigService.GetByKey("lastPassword").Value);
        Assert.Equal("admin", ConfigService.GetByKey("lastUsername").Value);
        Assert.Null(Global.Config.CurrentUser);
        Assert.Null(Global.Config.BearerToken);
    }
}
