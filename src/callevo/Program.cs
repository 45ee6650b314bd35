using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using NLog.Extensions.Logging;
using callevo.Services;
using callevo.UX;
using callevo.Data;
using callevo.Data.Repositories;
using callevo.ViewModels;
using callevo.Protocol;

namespace callevo
{
    /// <summary>
    /// Startup entry point. It sets up logging, builds the service container, prepares the database
    /// and then runs TabbedMainForm until it closes.
    /// </summary>
    internal static class Program
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static ServiceProvider? _serviceProvider;

        [STAThread]
        static void Main()
        {
            try
            {
                // Configure NLog for file-based logging
                ConfigureLogging();
                _logger.Info("=== MBXRemote v1.0.25.1230 Starting ===");
                // Flushed so the start banner is on disk even if a later startup step fails.
                LogManager.Flush();
                
                // Start diagnostics
                DiagnosticsService.Instance.LogStartupDiagnostics();

                // ApplicationConfiguration.Initialize sets the same mode again. Both calls must
                // run before any window is created to take effect.
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                ApplicationConfiguration.Initialize();

                // Set up dependency injection
                var services = new ServiceCollection();
                ConfigureServices(services);

                // Registrations are resolved lazily, so nothing below is constructed until it is
                // first requested.
                _serviceProvider = services.BuildServiceProvider();

                // Apply logging settings AFTER ServiceProvider is built
                var appSettings = _serviceProvider.GetService<RemoteViewer.AppSettings>();
                // ConfigureLogging's Info-level rules stay in force until this point, so the
                // startup lines above are always written.
                if (appSettings != null)
                {
                    ApplyLoggingSettings(appSettings.EnableLogging);
                }

                // Initialize database
                InitializeDatabaseAsync().GetAwaiter().GetResult();
                DiagnosticsService.Instance.LogMemorySnapshot("post-db-init");

                // Start the enhanced tabbed application
                var mainForm = _serviceProvider.GetRequiredService<TabbedMainForm>();
                // Blocks until the main form closes. The finally block below runs only after that.
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                // Covers startup failures and any exception escaping the message loop. After the
                // message box, Main returns and the process ends.
                _logger.Fatal(ex, "Application startup failed");
                MessageBox.Show($"Application failed to start: {ex.Message}", "Startup Error", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Disposal errors from diagnostics are swallowed so the provider and NLog still
                // shut down.
                try
                {
                    DiagnosticsService.Instance.Dispose();
                }
                catch
                {
                    // Ignore disposal errors
                }
                
                // Dispose service provider
                _serviceProvider?.Dispose();
                // Last, so log lines written while disposing services are still flushed.
                LogManager.Shutdown();
            }
        }

        /// <summary>
        /// Registration order does not matter here, because every instance is created on first
        /// resolution. For example, ThemeManager's factory finds AppSettings even though
        /// AppSettings is registered later.
        /// </summary>
        private static void ConfigureServices(IServiceCollection services)
        {
            _logger.Info("Configuring services...");
            
            // Configure Entity Framework
            services.AddDbContextPool<MusicBeeContext>(options =>
            {
                // Ensure database file directory exists
                var dbPath = DatabasePathProvider.GetDatabasePath();
                // Runs whenever the context options are built, so the folder exists before SQLite
                // opens the file.
                Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
                // A shared cache lets connections inside this process share one page cache.
                // Pooling keeps opened connections for reuse.
                var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                {
                    DataSource = dbPath,
                    Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
                    Cache = Microsoft.Data.Sqlite.SqliteCacheMode.Shared,
                    Pooling = true
                }.ToString();
                options.UseSqlite(connectionString);
                options.EnableSensitiveDataLogging(false);
                options.EnableServiceProviderCaching(true);
                // Level None discards EF's own log output.
                options.LogTo(_ => { }, Microsoft.Extensions.Logging.LogLevel.None);
            }, poolSize: 128);

            // Configure logging
            services.AddLogging(builder =>
            {
                builder.ClearProviders();
                // These Microsoft.Extensions.Logging filters apply before a message reaches NLog.
                // NLog's own rules filter again afterwards.
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning); // Only Warning and above to reduce noise
                builder.AddFilter("Microsoft.EntityFrameworkCore", Microsoft.Extensions.Logging.LogLevel.None); // HARD DISABLE EF logging
                builder.AddNLog();
            });

            // Add repositories
            services.AddScoped<IConnectionRepository, ConnectionRepository>();
            services.AddScoped<ILibraryRepository, LibraryRepository>();

            // Add services
            services.AddScoped<IConnectionManager, ConnectionManager>();
            services.AddScoped<ILibraryService, LibraryService>();
            services.AddScoped<ISearchService, SearchService>();
            
            // Add Enhanced UX services
            services.AddSingleton<ISystemTrayManager, SystemTrayManager>();
            services.AddSingleton<IGlobalHotkeyManager, GlobalHotkeyManager>();
            services.AddSingleton<IAutoConnectionService, AutoConnectionService>();
            // Registered as the class too, which TabbedMainForm and LibraryView ask for; both names give one instance.
            services.AddSingleton(sp => new ThemeManager(sp.GetRequiredService<RemoteViewer.AppSettings>()));
            services.AddSingleton<IThemeManager>(sp => sp.GetRequiredService<ThemeManager>());
            services.AddSingleton<INavigationManager, NavigationManager>();
            
            // Add missing dependencies for RemoteController
            services.AddSingleton<RemoteViewer.Networking.SocketClient>();
            services.AddSingleton<RemoteViewer.RemoteController>();
            services.AddSingleton<RemoteViewer.Networking.ServiceDiscovery>();
            
            // Add Protocol handlers
            services.AddSingleton<MessageHandler>();
            // Forwarded so both service types resolve to the same instance.
            services.AddSingleton<IMessageHandler>(provider => provider.GetRequiredService<MessageHandler>());

            // Add database context factory for singleton services
            services.AddDbContextFactory<MusicBeeContext>(null, ServiceLifetime.Singleton);
            services.AddSingleton<ILibrarySyncService, LibrarySyncService>();

            // Add Settings
            services.AddSingleton<RemoteViewer.AppSettings>(provider => RemoteViewer.AppSettings.Load());

            // Add ViewModels
            services.AddSingleton<ConnectionManagerViewModel>();
            services.AddSingleton<LibraryViewModel>();
            services.AddSingleton<EnhancedMainViewModel>();

            // Add forms and views
            services.AddSingleton<RemoteViewer.MainForm>();
            services.AddSingleton<LibraryView>();
            services.AddSingleton<TabbedMainForm>();

            _logger.Info("Services configured successfully");
        }

        /// <summary>
        /// An existing file that fails to open, or whose Connections table cannot be queried, is
        /// deleted and rebuilt, losing all saved hosts. Any other failure is rethrown, which aborts
        /// startup.
        /// </summary>
        private static async Task InitializeDatabaseAsync()
        {
            try
            {
                // Get persistent database path
                var dbPath = DatabasePathProvider.GetDatabasePath();
                _logger.Info($"Database path: {dbPath}");

                using var scope = _serviceProvider!.CreateScope();
                // The context comes from the pool and is returned when the scope is disposed.
                var context = scope.ServiceProvider.GetRequiredService<MusicBeeContext>();

                // Check if database exists
                bool dbExists = File.Exists(dbPath);

                // Optional safety check: verify connection/tables; recreate only if unusable
                if (dbExists)
                {
                    // The outer catch handles CanConnectAsync throwing. The inner one handles a
                    // failing table query. If CanConnectAsync returns false, nothing is deleted.
                    try
                    {
                        // Test connection
                        if (await context.Database.CanConnectAsync())
                        {
                            // Try to access a table to verify it's not corrupted
                            try
                            {
                                // Used only as a probe; the count is discarded.
                                await context.Connections.CountAsync();
                                // Tables exist and work - no action needed
                            }
                            catch (Exception ex)
                            {
                                _logger.Warn($"Database exists but tables are missing or corrupted: {ex.Message}");
                                // Delete corrupted database and recreate
                                await context.Database.EnsureDeletedAsync();
                                dbExists = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"Database check failed, will recreate: {ex.Message}");
                        // Delete corrupted database and recreate
                        await context.Database.EnsureDeletedAsync();
                        dbExists = false;
                    }
                }

                // Ensure database is created with all tables
                await context.Database.EnsureCreatedAsync();
                
                _logger.Info(dbExists ? "Database tables verified/created." : "Database created with all tables.");

                // Smoke test: ensure provider can execute a basic query; log failures without crashing
                try
                {
                    var connected = await context.Database.CanConnectAsync();
                    _logger.Info($"Database connection test: {(connected ? "SUCCESS" : "FAILED")}");

                    // A second scope checks a different pooled context. Failures here are only
                    // logged.
                    using var scope2 = _serviceProvider?.CreateScope();
                    var ctx = scope2?.ServiceProvider.GetRequiredService<MusicBeeContext>();
                    if (ctx != null)
                    {
                        await ctx.Database.ExecuteSqlRawAsync("SELECT 1;");
                        _logger.Info("Database connectivity sanity check passed.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Database smoke test failed");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Database initialization failed");
                // Rethrown so Main's handler shows the startup error.
                throw;
            }
        }

        private static void ConfigureLogging()
        {
            // Ensure log directory exists
            var logDir = Path.Combine(Application.StartupPath, "logs");
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            // CRITICAL: Configure NLog internal logging to catch any NLog issues
            var nlogInternalLog = Path.Combine(logDir, "nlog-internal.log");
            NLog.Common.InternalLogger.LogLevel = NLog.LogLevel.Debug;
            NLog.Common.InternalLogger.LogToConsole = true;
            NLog.Common.InternalLogger.LogFile = nlogInternalLog;
            
            var config = new NLog.Config.LoggingConfiguration();

            // Configure file target with proper settings - AUTO FLUSH for immediate writes
            var logFile = Path.Combine(logDir, "callevo.log");
            // NLog replaces {#} with the archive number. Daily archives capped at 7 files and 7
            // days keep about a week.
            var archivePath = Path.Combine(Application.StartupPath, "logs", "archives", "callevo.{#}.log");
            // AutoFlush with KeepFileOpen off opens, writes and closes the file on every entry.
            // Lines survive a crash, and the file stays unlocked for the direct write below.
            var fileTarget = new NLog.Targets.FileTarget("file")
            {
                FileName = logFile,
                Layout = "${longdate} ${level:uppercase=true} ${logger} - ${message} ${exception:format=tostring}",
                ArchiveFileName = archivePath,
                ArchiveEvery = NLog.Targets.FileArchivePeriod.Day,
                MaxArchiveFiles = 7,
                MaxArchiveDays = 7,
                AutoFlush = true,
                KeepFileOpen = false,
                CreateDirs = true
            };

            var debugTarget = new NLog.Targets.DebuggerTarget("debug")
            {
                Layout = "${level:uppercase=true} ${logger} - ${message}"
            };

            // Add dedicated Party Mode log target (file only)
            var partyLogFile = Path.Combine(logDir, "partymode.log");
            var partyTarget = new NLog.Targets.FileTarget("partymode")
            {
                FileName = partyLogFile,
                Layout = "${longdate} ${level:uppercase=true} ${logger} - ${message} ${exception:format=tostring}",
                ArchiveEvery = NLog.Targets.FileArchivePeriod.Day,
                MaxArchiveFiles = 3,
                AutoFlush = true,
                KeepFileOpen = false,
                CreateDirs = true
            };
            
            // Route Party Mode logs to partymode.log only
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, partyTarget, "PartyMode.*");
            // None of these rules is final. PartyModeHost entries at Info and above also match
            // callevo.*, and PartyMode.* warnings match the catch-all, so both reach callevo.log as
            // well.
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, partyTarget, "callevo.Services.PartyModeHost");

            // Add rules - application and framework logging at Info level; suppress EF trace noise
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, fileTarget, "callevo.*");
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, fileTarget, "RemoteViewer.*");
            // Catch-all for every other logger, Warn and above only.
            config.AddRule(NLog.LogLevel.Warn, NLog.LogLevel.Fatal, fileTarget, "*");

            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, debugTarget, "callevo.*");
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, debugTarget, "RemoteViewer.*");

            // Suppress EF Core Trace-level noise
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, new NLog.Targets.NullTarget(), "Microsoft.EntityFrameworkCore*");
            // Not final, so matching here does not stop the other rules. ApplyLoggingSettings
            // skips NullTarget rules and leaves these unchanged.
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, new NLog.Targets.NullTarget(), "Microsoft.EntityFrameworkCore.*");

            // Apply configuration
            NLog.LogManager.Configuration = config;
            
            // CRITICAL: Write immediate test to verify logging works
            try
            {
                var testMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO callevo.Program - Log file initialized\r\n";
                // Written directly, bypassing NLog, so a line appears even if the NLog
                // configuration misbehaves.
                File.AppendAllText(logFile, testMessage);
            }
            catch (Exception)
            {
                // Silent fail - app will continue without file logging
            }
        }

        /// <summary>
        /// Gives every rule except the NullTarget ones the same range, replacing the per-rule
        /// minimums set in ConfigureLogging. For example, true moves the debugger and party rules
        /// from Debug to Info–Fatal, and false sets all of them to Warn–Fatal.
        /// </summary>
        private static void ApplyLoggingSettings(bool enableDetailedLogging)
        {
            try
            {
                var config = NLog.LogManager.Configuration;
                if (config != null)
                {
                    // Traverse rules and adjust levels for file/debug rules only (exclude NullTarget EF suppression rules)
                    foreach (var rule in config.LoggingRules)
                    {
                        var isNullTargetRule = rule.Targets.Any(t => t is NLog.Targets.NullTarget);
                        if (isNullTargetRule)
                        {
                            continue;
                        }
                        
                        // Disable everything first
                        rule.DisableLoggingForLevels(NLog.LogLevel.Trace, NLog.LogLevel.Fatal);
                        
                        if (enableDetailedLogging)
                        {
                            // Detailed logging: Info, Warn, Error, Fatal
                            rule.EnableLoggingForLevels(NLog.LogLevel.Info, NLog.LogLevel.Fatal);
                        }
                        else
                        {
                            // Minimal logging: ONLY Warn, Error, Fatal
                            rule.EnableLoggingForLevels(NLog.LogLevel.Warn, NLog.LogLevel.Fatal);
                        }
                    }

                    // Needed so loggers already created, such as the static _logger, pick up the
                    // changed levels.
                    NLog.LogManager.ReconfigExistingLoggers();

                    if (enableDetailedLogging)
                    {
                        _logger.Info("Detailed logging enabled from saved settings");
                    }
                    else
                    {
                        // Logged at Warn so the message still passes in minimal mode.
                        _logger.Warn("Minimal logging mode - only warnings and errors");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to apply logging settings");
            }
        }
    }
}
