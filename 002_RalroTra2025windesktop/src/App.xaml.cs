/*
 * Starts the WPF application. It calls SingleUserApp.AppBegin, then builds a generic host from
 * appsettings.json and an optional per-environment file. It registers services and windows,
 * publishes the provider through the static ServiceProvider, and resolves LanguageManager before
 * showing MainWindow. An Exit handler set up during startup tears all of this down.
 */
using System.Windows;

using Hi.Common;
using Hi.RalroTraKits;
using Hi.MachiningProcs;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using RalroTra_2025_win_desktop.Resources.Localization;


namespace RalroTra_2025_win_desktop {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        /// <summary>
        /// Kept in a field so the Exit handler can stop and dispose the same host.
        /// </summary>
        private IHost? _host;

        /// <summary>
        /// Lets code that is not built by the container resolve services; it stays null until
        /// OnStartup builds the host.
        /// </summary>
        public static IServiceProvider? ServiceProvider { get; private set; }


        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);

            Hi.RalroTraKits.SingleUserApp.AppBegin();

            _host = Host.CreateDefaultBuilder()
                .ConfigureAppConfiguration((context, config) => {
                    var env = context.HostingEnvironment;
                    // Files are read from the current directory. A missing appsettings.json makes
                    // Build throw. The environment file, e.g. appsettings.Development.json, is
                    // optional and overrides matching keys because it is added later.
                    config.SetBasePath(Directory.GetCurrentDirectory())
                          .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                          .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true);
                })
                .ConfigureServices((context, services) => {
                    ConfigureServices(context.Configuration, services);
                })
                .Build();

            // Must be assigned before InitializeLanguage and the MainWindow lookup, since both
            // read it.
            ServiceProvider = _host.Services;

            InitializeLanguage();

            var mainWindow = ServiceProvider.GetRequiredService<MainWindow>();
            mainWindow.Show();

            // Shutdown runs in reverse of startup: the host and its singletons are stopped and
            // disposed before SingleUserApp.AppEnd, pairing with AppBegin.
            this.Exit += (s, args) => {
                // Waits synchronously so the host has fully stopped before Dispose.
                _host.StopAsync().GetAwaiter().GetResult();
                _host.Dispose();

                Hi.RalroTraKits.SingleUserApp.AppEnd();
            };
        }


        private void ConfigureServices(IConfiguration configuration, IServiceCollection services) {
            services.AddSingleton(configuration);

            services.AddSingleton<LocalProjectService>();

            // The factory runs on first resolve, not at registration, so the file check happens
            // then.
            services.AddSingleton<UserService>((serviceProvider) => {
                UserService appService = new UserService(
                    serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UserService>>());

                // A relative path, so it is also looked up in the current directory; when absent,
                // the config keeps its defaults and the first save writes the file.
                string appConfigPath = "AppConfig.xml";
                appService.UserConfigPath = appConfigPath;
                if (File.Exists(appConfigPath)) {
                    // UserConfig is replaced only when the file exists.
                    appService.UserConfig = Hi.Common.XmlUtils.XFactory.GenByFile<UserConfig>(".", appConfigPath);
                }

                return appService;
            });

            services.AddSingleton<LanguageManager>();

            // 窗口/页面
            services.AddSingleton<MainWindow>();

            services.AddTransient<Preference.StepPresentPreferenceWindow>();

            services.AddTransient<Mech.MachiningChains.MachiningChainWindow>();

            // Windows are transient: a closed window cannot be shown again, so every resolve
            // gives a new instance.
            services.AddTransient<Mech.ToolHouse.ToolHouseWindow>();

            services.AddTransient<Mech.Fixtures.FixtureWindow>();

            services.AddTransient<Mech.Workpieces.WorkpieceWindow>();


            services.AddTransient<Numerical.Controller.ControllerWindow>();

            services.AddTransient<Geom.GeometryManagementWindow>();

            services.AddTransient<Mech.Topo.TransformerDemoWindow>();


            services.AddTransient<Mission.MissionWindow>();
        }


        
        void InitializeLanguage() {
            try {
                // Resolving here creates the LanguageManager singleton before MainWindow is
                // resolved. A failure is shown through ExceptionUtil and startup continues.
                LanguageManager? langManager = App.ServiceProvider.GetRequiredService<LanguageManager>();
            } catch (Exception ex) {
                ExceptionUtil.ShowException(ex, this);
            }
        }
    }

}
