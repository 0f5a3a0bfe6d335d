/*
 * Starts the WPF application: a named mutex stops a second instance, then the network config file
 * path is chosen, the dependency injection container is built into the static Services property,
 * and Serilog is set up from that container. The order matters because ConfigureLogger resolves
 * LoggerSink from Services, and a config-path error can only be logged once the logger exists.
 * After that, view models are mapped to their views, the Kvaser and Peak gateway plugins are
 * loaded, navigation goes to the device list, and the splash screen is shown. Other windows read
 * App.Services directly to get their view models and loggers.
 */
using CALVATOR.CommonContracts;
using CALVATOR.Devices;
using CALVATOR.Devices.DeviceUtilities;
using CALVATOR.Helpers;
using CALVATOR.Models;
using CALVATOR.Network;
using CALVATOR.Network.CanOpen;
using CALVATOR.Network.J1939;
using CALVATOR.Plugin;
using CALVATOR.Services;
using CALVATOR.ViewModels;
using CALVATOR.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace CALVATOR;

public partial class App : Application
{
    /// <summary>
    /// Kept in a field so the named mutex stays referenced while the app runs; only the first
    /// process gets isNewInstance true.
    /// </summary>
    private Mutex? mutex;
    /// <summary>
    /// Set by SetupNetworkConfigFile when the AppData path cannot be prepared, and null on success;
    /// OnStartup logs it only after the logger is configured.
    /// </summary>
    private string? networkConfigFileError;
    /// <summary>
    /// Assigned in OnStartup once the container is built, so ConfigureLogger and every window that
    /// resolves from it must run after that assignment.
    /// </summary>
    public static IServiceProvider Services { get; set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Ensure only one instance of the application is running
        mutex = new Mutex(true, "CALVATOR_UniqueAppMutex", out bool isNewInstance);
        // A second instance warns and shuts down before base.OnStartup, so no container, logger or
        // window is created for it.
        if (!isNewInstance)
        {
            MessageBox.Show("Another instance of the application is already running.", "CalvaTor Configuration Tool", MessageBoxButton.OK, MessageBoxImage.Warning);
            Application.Current.Shutdown();
            return;
        }

        base.OnStartup(e);
        var serviceCollection = new ServiceCollection();

        // Setup network config file for not-null network config provider
        string filePath = SetupNetworkConfigFile();

        // Setup Dependency Injection
        ConfigureServices(serviceCollection, filePath);
        Services = serviceCollection.BuildServiceProvider();

        // Configure logger
        ConfigureLogger();
        // The message was stored earlier because Serilog.Log.Logger is not set until
        // ConfigureLogger runs; in this case filePath is the relative fallback path.
        if (networkConfigFileError != null)
            Serilog.Log.Error(networkConfigFileError + " Using " + filePath);

        // Register Template ViewModels for corresponding Views
        TemplateHelper.RegisterView<SwitchPackConfigViewModel, VMModuleSingle>();
        TemplateHelper.RegisterView<DeviceListViewModel, VMModuleMulti>();
        TemplateHelper.RegisterView<ConnectionSettingsViewModel, ConnectionSettings>();   // Used for Connection Settings View

        // GetService returns null when the type is not registered, so plugin loading is skipped
        // instead of throwing.
        var pf = Services.GetService<IGatewayFactoryProvider>();
        if (pf != null)
        {
            pf.LoadPlugins([GatewayType.Kvaser, GatewayType.Peak]);
        }
        var available = Services.GetService<IAvailableGatewayInfoSnapshot>()?.GetAvailableGateways();
        if (available != null)
        { 
            foreach (var gateway in available)
            {
                foreach (var ch in gateway.Channels)
                {
                }
            }
        }

        // Start splash screen - Home window opens after delay
        var splashScreenWindow = new SplashScreenWindow();

        // Navigate to the device list
        INavigationService nav = Services.GetRequiredService<INavigationService>();
        // Navigation is set up before the splash screen shows; the HomeWindow itself is opened
        // later by the splash screen's two-second timer.
        nav.NavigateTo<DeviceListViewModel>();

        splashScreenWindow.Show();
    }

    /// <summary>
    /// Used for logging when closing application
    /// </summary>
    /// <param name="e"></param>
    protected override void OnExit(ExitEventArgs e)
    {
        Serilog.Log.Information("...Closing application");
        base.OnExit(e);
    }

    /// <summary>
    /// Configures the services for the application.
    /// </summary>
    private static void ConfigureServices(ServiceCollection serviceCollection, string networkConfigFile)
    {
        serviceCollection.AddSingleton<INetworkFactory, NetworkProvider>();
        serviceCollection.AddSingleton<DeviceRepository>();
        // A factory registration passes the path chosen at startup to the NetworkConfigProvider
        // constructor together with its typed logger.
        serviceCollection.AddSingleton<INetworkConfigProvider>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<NetworkConfigProvider>>();
            return new NetworkConfigProvider(networkConfigFile, logger);
        });

        // ViewModels --------------------------------------------------------------------------------------------------
        serviceCollection.AddTransient<VmSwitchJ1939>();
        serviceCollection.AddTransient<VmSwitchCanOpen>();
        serviceCollection.AddTransient<MainViewModel>();
        serviceCollection.AddTransient<DeviceListViewModel>();
        serviceCollection.AddTransient<ConnectionSettingsViewModel>();
        // for Switch Pack
        serviceCollection.AddTransient<Func<CANNodeModel, SwitchPackConfigViewModel>>(sp => node =>
        {
            var cfg = sp.GetRequiredService<INetworkConfigProvider>();
            var nav = sp.GetRequiredService<INavigationService>();
            // The router returns one IDeviceService<SwitchPackConfigModel>; both VmSwitchJ1939 and
            // VmSwitchCanOpen are registered for that interface further down.
            var device = sp.GetRequiredService<IDeviceServiceRouter<SwitchPackConfigModel>>().GetService();
            var deviceRepo = sp.GetRequiredService<DeviceRepository>();
            var logger = sp.GetRequiredService<ILogger<SwitchPackConfigViewModel>>();
            return new SwitchPackConfigViewModel(device, node, nav, deviceRepo, logger);
        });
        serviceCollection.AddSingleton<MainViewModel>();


        // Services ----------------------------------------------------------------------------------------------------
        serviceCollection.AddSingleton<INavigationService, NavigationService>();
        serviceCollection.AddSingleton<ProgressProvider>();
        serviceCollection.AddSingleton<LoggerSink>();
        serviceCollection.AddLogging(loggingBuilder =>
        {
            // Removing the default providers makes Microsoft.Extensions.Logging loggers write only
            // through Serilog, whose global logger is configured later in ConfigureLogger.
            loggingBuilder.ClearProviders();
            loggingBuilder.AddSerilog();
        });
        // Viewmodel Factory
        serviceCollection.AddSingleton<IViewModelFactory>(sp =>
        {
            // The factory gets the service provider, and the key "Switch" is registered once, when
            // this singleton is first resolved.
            var f = new DeviceViewModelFactory(sp);
            f.Register<SwitchPackConfigViewModel>("Switch");
            return f;
        });
        // Factories ----------------------------------------------------------------------------------------------------
        // J1939
        serviceCollection.AddSingleton<J1939DeviceTypeResolver>();
        // CANOpen
        serviceCollection.AddSingleton<CanOpenDeviceTypeResolver>();
        // Resolver for IDeviceService<SwitchPackConfigModel>
        serviceCollection.AddTransient<IDeviceService<SwitchPackConfigModel>, VmSwitchJ1939>();
        // With two registrations for the same interface, a single GetService call returns the last
        // one, VmSwitchCanOpen, while resolving IEnumerable returns both.
        serviceCollection.AddTransient<IDeviceService<SwitchPackConfigModel>, VmSwitchCanOpen>();
        // Gateway plugin providers
        serviceCollection.AddSingleton<IGatewayFactoryProvider, GatewayFactoryProvider>();
        serviceCollection.AddSingleton<IAvailableGatewayInfoSnapshot, AvailableGatewayInfoSnapshot>();

        // Device Router
        serviceCollection.AddTransient<IDeviceServiceRouter<SwitchPackConfigModel>, DeviceServiceRouter<SwitchPackConfigModel>>();
    }

    /// <summary>
    /// Configures the logger for the application using Serilog and sets global context.
    /// </summary>
    private void ConfigureLogger()
    {
        try
        {
            // serilog.json is required here; if it is missing or malformed, the exception is
            // caught and Serilog.Log.Logger stays at its default, so later log calls are dropped.
            IConfigurationRoot configuration = new ConfigurationBuilder().AddJsonFile("serilog.json").Build();
            // LoggerSink is a container singleton, so the instance that other services resolve is
            // the same one that receives the Serilog events.
            var loggerSink = Services.GetRequiredService<LoggerSink>();
            Serilog.Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .WriteTo.Sink(loggerSink)
                .CreateLogger();
        }
        catch (Exception ex)
        {
            // Only Debug output is used here because the logger itself failed to configure.
            System.Diagnostics.Debug.WriteLine($"ERROR: Exception: {ex.Message}");
        }
    }

    public string SetupNetworkConfigFile()
    {
        // This relative path is returned unchanged if any caught exception occurs before the
        // AppData path is assigned.
        string filePath = "network/networkConfigSettings.json";

        try
        {
            // Get the path to the LocalApplicationData folder
            string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Ensure the application directory exists
            string appDirectory = Path.Combine(localAppDataPath, "CALVATOR");
            // CreateDirectory does nothing when the folder already exists, so repeated starts
            // don't fail at this step.
            Directory.CreateDirectory(appDirectory); // Create directory if it doesn't exist

            // Define the file path for the network config file
            filePath = Path.Combine(appDirectory, "networkConfigSettings.json");
        }
        catch (PlatformNotSupportedException ex)
        {
            // Each handler records a message and falls through to return the fallback path;
            // exception types not listed here propagate up to OnStartup.
            networkConfigFileError = "Error Setting Up Network Config File. PlatformNotSupportedException. " + ex.Message;
        }
        catch (UnauthorizedAccessException ex)
        {
            networkConfigFileError = "Error Setting Up Network Config File. UnauthorizedAccessException. " + ex.Message;
        }
        catch (IOException ex)
        {
            networkConfigFileError = "Error Setting Up Network Config File. IOException. " + ex.Message;
        }
        catch (NotSupportedException ex)
        {
            networkConfigFileError = "Error Setting Up Network Config File. NotSupportedException. " + ex.Message;
        }

        return filePath; // Return the file path
    }
}
