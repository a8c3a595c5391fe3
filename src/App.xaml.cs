using System.IO;
using System.Resources;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObriZa.Api;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using ObriZa.Interface;
using ObriZa.LocalStorage;
using Serilog;
using Serilog.Events;
using static ObriZa.Global;
using Application = System.Windows.Application;

using MessageBox = System.Windows.MessageBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;

namespace ObriZa;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private SplashScreen splashScreen;

    public App()
    {
        // Ensure log directory exists
        var logsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObriZa", "Logs");
        // The file sink writes into this folder, so it must exist before the logger is built.
        // CreateDirectory does nothing if the folder is already there.
        Directory.CreateDirectory(logsDir);

        // Configure Serilog for general logging and file logging
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug() // Set minimum level to Debug for comprehensive logging
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(logsDir, "ObriZa_Log_.txt"), // Log file name pattern
                rollingInterval: RollingInterval.Day, // Roll over every day
                outputTemplate:
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 10 * 1024 * 1024, // 10 MB
                rollOnFileSizeLimit: true,
                shared: true, // Allow multiple processes/instances to write
                retainedFileCountLimit: 7, // Keep last 7 log files
                restrictedToMinimumLevel: LogEventLevel.Verbose
            ).CreateLogger();

        Log.Information("Application Starting...");

        // Register unhandled exception handlers for Serilog
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;


        //restore window placement
        var fn = Path.Join(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "bralatra_window_placement.config");
        WindowPlace = new RestoreWindowPlace.WindowPlace(fn);
        WindowPlace.IsSavingSnappedPositionEnabled = true;
    }

    public RestoreWindowPlace.WindowPlace WindowPlace { get; }

    /// <summary>
    /// async void: an exception escaping after an await is raised on the dispatcher and ends up in
    /// App_DispatcherUnhandledException.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        // Root perf scope for the whole startup path.
        using var startupPerfScope = PerfMetrics.Measure("app.startup.total");

        // Unhandled UI exception handler: logs the exception, informs the
        // user once and shuts the application down.
        DispatcherUnhandledException += App_DispatcherUnhandledException;


        Log.Information("Application_Startup initiated.");

        // A class handler on Window reaches every window, including ones created later. It runs in
        // the tunnelling phase, before the focused control sees the key.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.PreviewKeyDownEvent,
            new KeyEventHandler(OnAnyWindowPreviewKeyDown_PerfSnapshot));

        WindowFit.RegisterForAllWindows();

        // prevent app from closing when login window is closed or after mwindow close
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Show the splash screen
        splashScreen = new SplashScreen("BralatraLogo.png");
        // false keeps the splash open until it is closed explicitly below, after configuration has
        // loaded.
        splashScreen.Show(false);

        //load stored configuration
        using (PerfMetrics.Measure("app.startup.global"))
        {
            // Must finish before ConfigService is read below.
            await Global.Startup();
        }

        Log.Information("App version: " + Global.Config.AppVersionString);

        //close splash screen
        splashScreen.Close(new TimeSpan(0, 0, 1));


        var settingUserName = ConfigService.GetByKey("lastUsername");
        var settingPassword = ConfigService.GetByKey("lastPassword");

        // Only the value "loggedin" leads to the main loop. Anything else, including this empty
        // default, ends the application.
        var retVal = "";

        // Auto-login path. Fast path validates the stored session locally
        // (no network); the server check runs in the background afterwards.
        try
        {
            // A blank stored password means an earlier run cleared it after a failed or rejected
            // login, so the dialog is shown instead of retrying.
            if (settingUserName != null && settingPassword != null && settingPassword.Value != "")
            {
                var username = settingUserName.Value;
                var storedHash = Encryption.Decrypt(settingPassword.Value);
                Log.Information("Auto-login attempt for user: {Username}", username);
                AuthErrorCode localStatus;
                // Tier 1 — instant local.
                using (PerfMetrics.Measure("app.autologin.local"))
                {
                    (var token, var user, localStatus) = UserService.Login(username, storedHash);
                    if (localStatus == AuthErrorCode.NoError && !string.IsNullOrEmpty(token))
                    {
                        Global.Config.CurrentUser = user;
                        Global.Config.BearerToken = token;
                        retVal = "loggedin";
                        ObriZa.Api.TokenRefresher.RememberSessionCredentials(username, storedHash);
                        Log.Information("Auto-login fast path (cached session) for user: {Username}", username);
                    }
                }

                if (retVal == "loggedin")
                {
                    // Tier 1 hit. Validate the token against the server in
                    // the background and force a logout later only if the
                    // server says it's gone.
                    _ = ValidateAutoLoginInBackground(username, storedHash);
                }
                else
                {
                    // Tier 1 missed — either the user has never logged in
                    // on this install or the cached session expired. Run the
                    // synchronous online login.
                    var status = await AuthInterface.TryLogin(username, storedHash);
                    if (status == AuthErrorCode.NoError)
                    {
                        retVal = "loggedin";
                        Log.Information("Auto-login (online fallback) successful for user: {Username}", username);
                    }
                    else
                    {
                        Log.Warning(
                            "Auto-login failed for user: {Username}. Local: {LocalStatus} Online: {Status}",
                            username, localStatus, status);
                        // Cleared so the next launch shows the login window rather than repeating
                        // a failed auto-login.
                        ConfigService.SetByKey("lastPassword", "string", "");
                        if (status == AuthErrorCode.AccountDeactivated)
                        {
                            MessageBox.Show(
                                "Je account is gedeactiveerd. Je gegevens zijn gesynchroniseerd.\nNeem contact op met de beheerder.",
                                "Account gedeactiveerd", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else if (status == AuthErrorCode.OfflineExpired)
                        {
                            MessageBox.Show(
                                "Je offline sessie is verlopen. Maak verbinding met het internet om in te loggen.",
                                "Sessie verlopen", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
            else
            {
                Log.Information("No stored credentials or password empty, showing login window.");
                using (PerfMetrics.Measure("app.login.dialog"))
                {
                    var loginWindow = new WLogin();
                    loginWindow.ShowDialog();
                    retVal = loginWindow.GetReturnValue;
                }
            }
        }
        catch (Exception ex) // Catch any exception during auto-login stage
        {
            Log.Error(ex, "Exception during auto-login for user: {Username}",
                settingUserName?.Value ?? "Unknown");
            // Same reset on any exception, so a launch that fails during auto-login does not
            // repeat it next time.
            ConfigService.SetByKey("lastPassword", "string", "");
        }

        if (retVal == "loggedin")
        {
            Log.Information("Login successful, starting main loop.");
            StartMainLoop();
        }
        else
        {
            Log.Warning("Login process did not result in 'loggedin' status. Status: {LoginStatus}", retVal);
        }

        Log.Information("Application shutting down after startup logic.");
        // With OnExplicitShutdown nothing else ends the process. StartMainLoop blocks in
        // ShowDialog, so this runs only after the last window closes or login fails.
        Current.Shutdown();
    }

    /// <summary>
    /// Process-wide KeyDown handler invoked on the visual tree of every WPF
    /// window. Detects the PerfMetrics snapshot chords (Ctrl + Alt + P or
    /// Ctrl + Shift + F12) and dumps the Measure stats to the clipboard + a
    /// text file.
    /// </summary>
    private static void OnAnyWindowPreviewKeyDown_PerfSnapshot(object sender, KeyEventArgs e)
    {
        var ctrl  = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        var alt   = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;

        // Ctrl+Alt+P also matches with Shift held, and Ctrl+Shift+F12 also matches with Alt held.
        var isPerfHotkey = ctrl
                           && alt
                           && e.Key == Key.P;
        var isRunHotkey = ctrl && shift && e.Key == Key.F12;
        if (!isPerfHotkey && !isRunHotkey)
        {
            return;
        }

        try
        {
            var path = PerfMetrics.DumpToClipboardAndFile();
            MessageBox.Show(
                "Performance snapshot copied to clipboard." +
                (path is null ? "" : $"\n\nSaved to:\n{path}"),
                "PerfMetrics",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "PerfMetrics hotkey handler failed.");
        }

        // Set even when the dump failed, so a matched chord never reaches the focused control.
        e.Handled = true;
    }

    /// <summary>
    /// Static, so only the first unhandled UI exception shows a dialog. Any raised while shutting
    /// down are only logged.
    /// </summary>
    private static bool _errorMessageBoxShown;

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Unhandled UI exception");

        if (!_errorMessageBoxShown)
        {
            _errorMessageBoxShown = true;
            MessageBox.Show(
                "An unexpected error occurred: " + e.Exception.Message +
                "\n\nThe application will now close. Please check the logs for more details.",
                "Unhandled Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Marking it handled stops WPF from ending the process abruptly. Shutdown(1) then exits in
        // order, so OnExit still saves placement and flushes the log.
        e.Handled = true;
        Current.Shutdown(1); // Exit with error code
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.ExceptionObject as Exception, "Unhandled non-UI exception (IsTerminating: {IsTerminating})",
            e.IsTerminating);
        // A terminating exception ends the process right after this handler, so buffered log
        // events must be written now.
        if (e.IsTerminating)
        {
            Log.CloseAndFlush();
        }
    }

    private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        // Marks the exception observed so it is only logged here.
        e.SetObserved();
    }

    /// <summary>
    /// Background part of the auto-login. Runs <see cref="AuthProvider.GetJwtToken"/>
    /// once the UI is already showing locally-cached state.
    /// If the server confirms the session is valid, refreshes the bearer token
    /// + roles and stamps the online activity so the next
    /// <c>UserService.Login</c> starts from a fresh local cache. If the
    /// server rejects the session, signals the UI on the dispatcher to drop
    /// back to the login window.
    ///
    /// Exceptions are caught and logged so they never crash the app even
    /// when launched fire-and-forget.
    /// </summary>
    private async Task ValidateAutoLoginInBackground(string username, string password)
    {
        // Stays NoError on network errors and exceptions. Only an explicit server rejection or a
        // deactivated account logs the user out.
        AuthErrorCode failureCode = AuthErrorCode.NoError;
        try
        {
            using (PerfMetrics.Measure("app.autologin.validate.bg"))
            {
                var (token, user, status) = await AuthProvider.GetJwtToken(username, password);

                if (status == AuthErrorCode.NoError && !string.IsNullOrEmpty(token) && user != null)
                {
                    // Write the fresh session and roles back to the local
                    // store so the next launch can log in locally.
                    UserService.UpdateUser(
                        username,
                        password,
                        user.SignatureImage,
                        user.Id,
                        token,
                        user.Roles,
                        user.CanAccessAllProjects,
                        user.AllowedProjectIds);
                    UserService.StampOnlineActivity();
                    // Set before the emergency sync below so that the sync runs with the fresh
                    // token.
                    Global.Config.BearerToken = token;

                    if (user.IsDeactivated)
                    {
                        Log.Warning("Background validation: user {Username} is deactivated.", username);

                        // Emergency sync to save un-synced work before forced logout
                        try
                        {
                            // The sync runs while the user is still signed in; the logout happens
                            // afterwards, in the dispatcher block.
                            await SyncManager.ExecuteSynchronization(new Progress<int>(), false);
                        }
                        catch (Exception syncEx)
                        {
                            Log.Error(syncEx, "Final sync failed for deactivated user {Username}", username);
                        }

                        failureCode = AuthErrorCode.AccountDeactivated;
                    }
                }
                else if (status == AuthErrorCode.InvalidCredentials
                         || status == AuthErrorCode.AccountDeactivated)
                {
                    // Hard rejection — the cached session token is dead.
                    Log.Warning("Background validation rejected cached session for {Username}: {Code}", username,
                        status);
                    failureCode = status;
                }
                // Network failures are intentionally swallowed. The user already
                // has a usable session via the local cache.
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Background auto-login validation threw for {Username}", username);
        }

        if (failureCode != AuthErrorCode.NoError)
        {
            // Marshalled to the UI thread so the message boxes and the window lookup run there,
            // whichever thread the awaits resumed on.
            await Dispatcher.InvokeAsync(() =>
            {
                ConfigService.SetByKey("lastPassword", "string", "");
                // The silent refresher only holds creds the server just
                // rejected — drop them.
                TokenRefresher.ForgetSessionCredentials();
                Global.Config.CurrentUser = null;
                Global.Config.BearerToken = null;

                if (failureCode == AuthErrorCode.AccountDeactivated)
                {
                    MessageBox.Show(
                        "Je account is gedeactiveerd. Je gegevens zijn gesynchroniseerd.\nNeem contact op met de beheerder.",
                        "Account gedeactiveerd", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (failureCode == AuthErrorCode.InvalidCredentials)
                {
                    MessageBox.Show(
                        "Je sessie is niet langer geldig. Log opnieuw in.",
                        "Sessie verlopen", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // If MainWindow is already on screen, route through the
                // existing ForceLogout flow.
                var mw = Application.Current.Windows
                    .OfType<MainWindow>()
                    .FirstOrDefault();
                // If no MainWindow is open yet, the only effects are the cleared session state and
                // stored password.
                mw?.ForceLogout();
            });
        }
    }

    public void StartMainLoop()
    {
        Log.Information("Entering StartMainLoop.");
        // Tenant-level: shared DB + shared file store. Independent of
        // which user is signed in.
        Interface.UploadQueue.Start();

        // Each pass shows a new MainWindow. Only a "loggedout" return followed by a successful
        // login repeats the loop.
        while (true)
        {
            MainWindow wPlatte;
            using (PerfMetrics.Measure("app.mainwindow.ctor"))
            {
                wPlatte = new MainWindow();
            }

            wPlatte.ShowDialog();
            DisableWPFTabletSupport();
            var status = wPlatte.GetReturnValue;
            Log.Debug("MainWindow closed with return value: {ReturnValue}", status);

            if (status == "loggedout")
            {
                Log.Information("User logged out, showing login window.");
                var wLogin = new WLogin();

                wLogin.ShowDialog();
                var loginStatus = wLogin.GetReturnValue;
                Log.Debug("Login window closed with return value: {ReturnValue}", loginStatus);
                if (loginStatus != "loggedin")
                {
                    Log.Information("Login after logout was not successful. Exiting main loop.");
                    break; // Exit loop if login fails or window is closed
                }

                Log.Information("Re-login successful, continuing main loop.");
            }
            else
            {
                // Any other status (closed, error, or just MainWindow returning without "loggedout")
                // leads to exiting the loop.
                Log.Information("MainWindow did not return 'loggedout'. Exiting main loop.");
                break;
            }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("Application Exiting. Exit code: {ExitCode}", e.ApplicationExitCode);
        base.OnExit(e);
        // Save window placement before the application exits
        WindowPlace.Save();

        Log.Information("Window place saved and logs flushed.");
        // Last step, since nothing can be logged after the logger is closed.
        Log.CloseAndFlush(); // Ensure all logs are written before exit
    }
}
