/*
 * Holds application-wide state and runs the startup sequence. Startup reads appsettings.json into
 * Config, points the map services at any configured addresses, prepares PDF fonts, encrypts and
 * migrates the local database, then builds the shared HTTP client factory and the WMTS and WFS
 * services, which other code reads through the static members here. The steps run in a fixed order
 * because each relies on an earlier one. Warm-up work and connection checks start on background
 * tasks whose failures are only logged. The remaining helpers cover DPI scaling, WPF tablet input
 * and date string conversion.
 */
using ObriZa.Api;
using ObriZa.Config;
using ObriZa.DB;
using ObriZa.Diagnostics;
using ObriZa.LocalStorage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using PdfSharp.Fonts;
using Serilog;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using XAct;

namespace ObriZa
{
    public static class Global
    {
        /// <summary>
        /// Null until Startup deserializes appsettings.json; Startup throws instead of leaving it
        /// null.
        /// </summary>
        public static AppConfig Config;
        public static WFSService wfsService { get; set; }
        public static WMTSService wmtsService { get; set; }
        
        /// <summary>
        /// Stays null until Startup builds it, and the map services below are created from it at
        /// that point.
        /// </summary>
        public static IHttpClientFactory httpClientFactory = null;
        
        /// <summary>
        /// Gates GetDPIScale: while false, canvas code sees a scale of 1 on every monitor, whereas
        /// GetRealDPIScale always queries the window.
        /// </summary>
        public static bool canvasDPIScaling = false;
        public static int maxCheckpoints = 100;
        
        public static TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Startup uses this as the timeout of the default HTTP client behind both map services.
        /// </summary>
        public static TimeSpan MapServiceTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Snap radius in canvas units; SetupSnapDist recomputes it as 16 times the horizontal DPI
        /// scale.
        /// </summary>
        public static float snapDist = 16f;
        
        /// <summary>
        /// Builds the value stored in the migrations flag file by joining the app version with the
        /// newest migration id found on types in the database context's assembly, so version A and
        /// newest id M give "A|M". EF migration ids begin with a timestamp, so the string maximum
        /// is the newest one, and adding a migration changes the value and forces the EF check.
        /// </summary>
        private static string MigrationFlagValue(string appVersion)
        {
            Type[] loadedTypes;
            // When some types fail to load, the exception still exposes the ones that loaded, with
            // null in place of the others, and the null filter below drops those.
            try { loadedTypes = typeof(LocalDbContext).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { loadedTypes = ex.Types; }

            // With no migration attributes at all, Max yields null and the id part of the flag
            // becomes empty.
            string latestMigrationId = loadedTypes
                .Where(t => t != null)
                .Select(t => t!.GetCustomAttribute<MigrationAttribute>(inherit: true)?.Id)
                .Where(id => id != null)
                .Max() ?? "";
            return appVersion + "|" + latestMigrationId;
        }

        /// <summary>
        /// Checks that the database file exists, opens with the encryption connection string and
        /// contains the Configs table. A missing file or any failure to open or query gives false,
        /// so Startup runs the full EF migration check instead of trusting the flag file.
        /// </summary>
        private static bool LocalDatabaseHasSchema(string dbPath)
        {
            try
            {
                if (!File.Exists(dbPath)) return false;
                using var conn = new Microsoft.Data.Sqlite.SqliteConnection(LocalDbEncryption.BuildConnectionString(dbPath));
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Configs';";
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not verify local database schema; running the EF migration check.");
                return false;
            }
        }

        /// <summary>
        /// The map services keep their public addresses unless appsettings names others.
        /// </summary>
        public static void SetMapServiceUrls(AppConfig config)
        {
            if (config.WmtsUrl != null) WMTSService.baseURL = config.WmtsUrl;
            if (config.GeolocationUrl != null) WMTSService.geoLocationBaseURL = config.GeolocationUrl;
            if (config.GeolocationV2Url != null) WMTSService.geoLocationBaseURLV2 = config.GeolocationV2Url;
            if (config.ParcelUrl != null) WMTSService.perceelBaseURL = config.ParcelUrl;
            if (config.WfsUrl != null)
            {
                // Rebuilds the feature URL by keeping whatever follows the old base and prefixing
                // the new one, so the old base plus "/features" becomes WfsUrl plus "/features".
                // This requires featureBaseURL to start with baseURL. baseURL is replaced only
                // afterwards because the substring cut depends on the old base's length.
                WFSService.featureBaseURL = config.WfsUrl + WFSService.featureBaseURL.Substring(WFSService.baseURL.Length);
                WFSService.baseURL = config.WfsUrl;
            }
        }

        /// <summary>
        /// PDFsharp's Core build finds no font by itself: it takes the Windows fonts, and a family it
        /// does not know there (any installed family can be picked for a text) is drawn in Arial.
        /// </summary>
        public static void SetPdfFonts()
        {
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            // Setting the resolver only when none exists means repeated calls keep whichever
            // resolver is already in place.
            if (GlobalFontSettings.FallbackFontResolver == null)
                GlobalFontSettings.FallbackFontResolver = new ArialFontResolver();
        }

        /// <summary>
        /// Ignores the requested family and maps only the bold and italic flags to one of four
        /// Arial face names; bold with italic gives "arialbi". GetFont then loads that face's .ttf
        /// file from the system fonts folder, so those files must exist there.
        /// </summary>
        private sealed class ArialFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
                => new FontResolverInfo(bold ? (italic ? "arialbi" : "arialbd") : (italic ? "ariali" : "arial"));

            public byte[] GetFont(string faceName)
                => File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf"));
        }

        /// <summary>
        /// The order matters. Config comes first because the map URLs and the version string feed
        /// later steps. Cipher defaults must precede the encryption and KDF steps on the file, and
        /// both must finish before EF opens the database to migrate it. The pool must be
        /// initialized before the background pre-warm leases a context.
        /// </summary>
        public static async Task Startup()
        {
            using (PerfMetrics.Measure("startup.global.total"))
            {
                using (PerfMetrics.Measure("startup.config.read"))
                {
                    string jsonContent = File.ReadAllText("appsettings.json");
                    AppConfig config = JsonSerializer.Deserialize<AppConfig>(jsonContent);
                    
                    if (config == null)
                        throw new Exception("Could not load configs");
                    
                    // Overwrites any version from the JSON; this string feeds the migrations flag
                    // value below.
                    config.AppVersionString = "1.0.59";
                    SetMapServiceUrls(config);
                    Config = config;
                }
                PerfMetrics.EnsureStarted();
                SetPdfFonts();
                
                using (PerfMetrics.Measure("startup.cipher.init"))
                    LocalDbEncryption.InitializeCipherDefaults();
                
                string dbPath = LocalDbContext.GetDbPath();
                using (PerfMetrics.Measure("startup.db.encrypt"))
                    LocalDbEncryption.EnsureEncrypted(dbPath);
                using (PerfMetrics.Measure("startup.db.kdf"))
                    LocalDbEncryption.EnsureCurrentKdf(dbPath);

                using (PerfMetrics.Measure("startup.db.migrate"))
                {
                    string appVersion = Config?.AppVersionString ?? "";
                    string flagValue = MigrationFlagValue(appVersion);
                    // The flag file sits in the database folder and records the flag value of the
                    // last start whose migrations were checked.
                    string flagFilePath = Path.Join(LocalDbContext.GetFilePath(), "bralatra_migrations_verified.txt");

                    bool alreadyVerified = false;
                    // EF is skipped only when the version is non-empty, the stored text equals the
                    // current version and newest migration id, and the database already has its
                    // Configs table. A read error leaves alreadyVerified false.
                    if (!string.IsNullOrEmpty(appVersion) && File.Exists(flagFilePath))
                    {
                        try
                        {
                            string storedContent = File.ReadAllText(flagFilePath).Trim();
                            alreadyVerified = storedContent == flagValue && LocalDatabaseHasSchema(dbPath);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Could not read migrations-verified flag; falling through to EF check.");
                        }
                    }

                    if (alreadyVerified)
                    {
                        PerfMetrics.Count("startup.db.migrate.skipped");
                    }
                    else
                    {
                        using (var context = new LocalDbContext())
                        {
                            // Migrate runs only when EF reports pending migrations; either way the
                            // database counts as verified afterwards.
                            if (context.Database.GetPendingMigrations().Any())
                            {
                                using (PerfMetrics.Measure("startup.db.migrate.apply"))
                                    context.Database.Migrate();
                            }
                        }

                        // The flag is written only after the EF check completes; if writing fails,
                        // the next start repeats the check.
                        try { File.WriteAllText(flagFilePath, flagValue); }
                        catch (Exception ex) { Log.Warning(ex, "Could not persist migrations-verified flag."); }
                    }
                }

                using (PerfMetrics.Measure("startup.db.pool.init"))
                    LocalDb.Initialize();
                using (PerfMetrics.Measure("startup.db.maint.start"))
                    LocalDbMaintenance.Start();

                // Fire-and-forget warm-up: one query on a leased context, then loading plan
                // hashes. Each has its own try so one failure doesn't stop the other, and errors
                // are only logged.
                _ = Task.Run(() =>
                {
                    try
                    {
                        using (PerfMetrics.Measure("startup.db.prewarm.bg"))
                        {
                            using var ctx = LocalDb.Lease();
                            _ = ctx.Plans.Count();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Background DB pre-warm failed.");
                    }

                    try
                    {
                        using (PerfMetrics.Measure("startup.plan.hashes.prewarm.bg"))
                            LocalStorage.PlanService.GetAllHashes();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Background plan-hash pre-warm failed.");
                    }
                });

                // Registers the code-page encodings, which .NET Core doesn't include by default,
                // so later lookups of legacy code pages succeed.
                using (PerfMetrics.Measure("startup.codepages.register"))
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                
                using (PerfMetrics.Measure("startup.http.factory"))
                {
                    ServiceCollection services = new ServiceCollection();
                    // The single unnamed client gets the map service timeout and a
                    // NetworkAvailableHandler in its pipeline. Both map services are created from
                    // this factory, so it must exist before them and before the capabilities
                    // kickoff below.
                    services.AddHttpClient(Microsoft.Extensions.Options.Options.DefaultName, (client) => { client.Timeout = Global.MapServiceTimeout; }).AddHttpMessageHandler(() => new NetworkAvailableHandler());
                    httpClientFactory = services.BuildServiceProvider().GetService<IHttpClientFactory>();
                    wmtsService = new WMTSService(httpClientFactory);
                    wfsService = new WFSService(httpClientFactory);
                }
                
                _ = Task.Run(() =>
                {
                    try
                    {
                        using (PerfMetrics.Measure("startup.wmts.capabilities.kickoff.bg"))
                            wmtsService.GetCapabilities();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Background WMTS capabilities kickoff failed.");
                    }
                });

                using (PerfMetrics.Measure("startup.api.client.setup"))
                    ApiClient.Setup();

                // The API connection check is awaited inside its own task so startup doesn't wait
                // on the network; failures are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using (PerfMetrics.Measure("startup.api.connection.check.bg"))
                            await ConnectionManager.Instance.CheckApiConnectionAsync();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Background API connection check failed at startup.");
                    }
                });

                using (PerfMetrics.Measure("startup.app.resources"))
                    AppResourceManager.Setup();
                using (PerfMetrics.Measure("startup.global.style"))
                    GlobalStyle.Initialize();
            }
        }
        
        /// <summary>
        /// True whenever the current application object isn't App, including when there is no
        /// application at all, as in a designer host.
        /// </summary>
        public static bool InDesignMode() { return !(System.Windows.Application.Current is App); }
        /// <summary>
        /// With canvasDPIScaling off, GetDPIScale returns 1 and the distance stays 16; at a
        /// horizontal scale of 1.5 it becomes 24.
        /// </summary>
        public static void SetupSnapDist() { snapDist = 16f * GetDPIScale().x; }
        
        /// <summary>
        /// Removes every tablet device from WPF's internal stylus logic through reflection on
        /// non-public members, so WPF stops handling tablet input. It does nothing when no tablets
        /// are present or the stylus logic can't be obtained.
        /// </summary>
        public static void DisableWPFTabletSupport()
        {
            // Get a collection of the tablet devices for this window.  
            System.Windows.Input.TabletDeviceCollection devices = System.Windows.Input.Tablet.TabletDevices;
            
            if (devices.Count > 0)
            {
                // Get the Type of InputManager.
                Type inputManagerType = typeof(System.Windows.Input.InputManager);
                
                // Call the StylusLogic method on the InputManager.Current instance.
                object stylusLogic = inputManagerType.InvokeMember("StylusLogic", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, System.Windows.Input.InputManager.Current, null);
                
                // The loop below ends only because each OnTabletRemoved call with index 0 removes
                // the first device from the live collection.
                if (stylusLogic != null)
                {
                    //  Get the type of the stylusLogic returned from the call to StylusLogics.  
                    Type stylusLogicType = stylusLogic.GetType();
                    
                    // Loop until there are no more devices to remove.  
                    while (devices.Count > 0)
                    {
                        // Remove the first tablet device in the devices collection.  
                        stylusLogicType.InvokeMember("OnTabletRemoved", BindingFlags.InvokeMethod | BindingFlags.NonPublic | BindingFlags.Instance, null, stylusLogic, new object[] { (uint)0 });
                    }
                }
            }
        }
        
        /// <summary>
        /// Needs Application.Current.MainWindow when scaling is enabled; it returns per-axis
        /// factors, such as 1.25 at 120 DPI.
        /// </summary>
        public static Vec2f GetDPIScale()
        {
            if (!canvasDPIScaling)
                return new Vec2f(1, 1);
            
            var mainWindow = System.Windows.Application.Current.MainWindow;
            var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow);
            double DpiScaleY = dpiScale.DpiScaleY;
            double DpiScaleX = dpiScale.DpiScaleX;
            
            return new Vec2f((float)DpiScaleX, (float)DpiScaleY);
        }
        /// <summary>
        /// Runs the same query as GetDPIScale but ignores canvasDPIScaling, for callers that need
        /// the monitor's actual scale.
        /// </summary>
        public static Vec2f GetRealDPIScale()
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(mainWindow);
            double DpiScaleY = dpiScale.DpiScaleY;
            double DpiScaleX = dpiScale.DpiScaleX;
            
            return new Vec2f((float)DpiScaleX, (float)DpiScaleY);
        }
        
        // String methods
        public static string DateTime2DateStr(DateTime? dt)
        {
            if (dt == null)
                return "";
            // Formats as four-digit year, month and day separated by hyphens; null gives an empty
            // string.
            return dt.Value.ToString("yyyy-MM-dd");
        }
        public static DateTime? DateStr2DateTime(string dateStr)
        {
            if (dateStr.IsNullOrEmpty())
                return null;
            // Strings that the IsNullOrEmpty check accepts give null. Anything else goes to
            // DateTime.Parse with the current culture, which throws on text it can't read.
            return DateTime.Parse(dateStr);
        }
    }
}
