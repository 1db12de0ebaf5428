namespace MIRAController.ViewModels
{
    using MIRAController.Models.Settings;
    using MIRAController.Properties;
    using MIRAController.Services;
    using MIRAController.Services.Diagnostics;
    using MIRAController.ViewModels.Dialogs;
    using MIRAController.ViewModels.Setting;

    using System;

    using CommonServiceLocator;

    using GalaSoft.MvvmLight.Ioc;

    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModelLocator"/> class.
        /// </summary>
        public ViewModelLocator()
        {
            // Any registration that throws ends this block, so every type after it stays
            // unregistered and resolving it later fails. The error is only shown in a message box,
            // and construction still completes.
            try
            {
                // Set first so that ServiceLocator.Current, used by every property below, resolves
                // from SimpleIoc.Default. With the default key, SimpleIoc keeps one instance per
                // type, so each property returns the same instance on every read.
                ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

                // services and classes
                SimpleIoc.Default.Register<IRdSettings, RdSettings>();
                SimpleIoc.Default.Register<ISoftwareVersionService, SoftwareVersionService>();
                SimpleIoc.Default.Register<IMiraTimeLockService, MiraTimeLockService>();
                SimpleIoc.Default.Register<IFullSystemTestFactory, FullSystemTestFactory>();
                SimpleIoc.Default.Register<IPersistentCache, PersistentCache>();
                SimpleIoc.Default.Register<IFsSettings, FsSettings>();
                SimpleIoc.Default.Register<IEventAggregator, EventAggregator>();
                SimpleIoc.Default.Register<IProcessingPipeline, ProcessingPipeline>();
                // App.RunInDemoMode is read only here, once, so it must be set before this locator
                // is constructed. Changing it afterwards does not swap the registered
                // implementations. Both branches register the same five keys, so consumers ask for
                // the same types in either mode.
                if (App.RunInDemoMode)
                {
                    SimpleIoc.Default.Register<IPositioningDevice, DemoReadAndSendPositioning>();
                    SimpleIoc.Default.Register<IAddressService, DemoAddressService>();
                    SimpleIoc.Default.Register<IMiraConnector, DemoMiraConnector>();
                    // FirewallService is a class used as the key. The generic constraint requires
                    // DemoFirewallService to derive from it, and anything asking for
                    // FirewallService receives the demo subclass.
                    SimpleIoc.Default.Register<FirewallService, DemoFirewallService>();
                    SimpleIoc.Default.Register<ConnectionStatusManager, DemoConnectionStatusManager>();
                }
                else
                {
                    SimpleIoc.Default.Register<IPositioningDevice, SerialPortPositioningDevice>();
                    SimpleIoc.Default.Register<IAddressService, AddressService>();
                    SimpleIoc.Default.Register<IMiraConnector, MiraConnector>();
                    // Registered as itself, while demo mode maps this key to
                    // DemoConnectionStatusManager. The key must stay identical in both branches so
                    // consumers resolve it in either mode.
                    SimpleIoc.Default.Register<ConnectionStatusManager>();
                    SimpleIoc.Default.Register<FirewallService>();
                }

                // Registration does not construct anything, because SimpleIoc builds each type on
                // its first GetInstance. The order within this block therefore does not matter,
                // but every constructor dependency must be registered before that first request.
                // These services depend on nothing here that varies by mode at registration time.
                SimpleIoc.Default.Register<BatteryService>();
                SimpleIoc.Default.Register<TraceProcessingService>();

                // Exposed by no property of this class, so it is reached only through the
                // container.
                SimpleIoc.Default.Register<ViewModels.Utils.NotificationCenter>();

                // view models
                SimpleIoc.Default.Register<MainWindowViewModel>();
                SimpleIoc.Default.Register<SignalCalibrationViewModel>();
                SimpleIoc.Default.Register<UpgradeViewModel>();
                SimpleIoc.Default.Register<PowerViewModel>();

                SimpleIoc.Default.Register<AntennaViewModel>();
                SimpleIoc.Default.Register<GPSPositonAndOrientationViewModel>();
                SimpleIoc.Default.Register<GeometryViewModel>();

                SimpleIoc.Default.Register<SettingsViewModel>();
                SimpleIoc.Default.Register<AdvancedSettingsViewModel>();
                SimpleIoc.Default.Register<DisplaySettingsViewModel>();
                SimpleIoc.Default.Register<ProjectsViewModel>();
                SimpleIoc.Default.Register<DiagnosticsViewModel>();
                SimpleIoc.Default.Register<ProfileViewModel>();
                SimpleIoc.Default.Register<TopViewModel>();
                SimpleIoc.Default.Register<MapViewModel>();
                SimpleIoc.Default.Register<AboutViewModel>();
                SimpleIoc.Default.Register<ConnectionHelpViewModel>();
                SimpleIoc.Default.Register<NewProjectDialogViewModel>();
                SimpleIoc.Default.Register<ManualCalibrationDialogViewModel>();
                SimpleIoc.Default.Register<HelpAndSupportViewModel>();
                SimpleIoc.Default.Register<AdvancedViewModel>();
                SimpleIoc.Default.Register<HomeViewModel>();
                SimpleIoc.Default.Register<PlanViewModel>();
                SimpleIoc.Default.Register<ExportViewModel>();
                SimpleIoc.Default.Register<PrepareViewModel>();
                SimpleIoc.Default.Register<ProductionViewModel>();
                SimpleIoc.Default.Register<ViewModelHelper>();

                SimpleIoc.Default.Register<IObnevanVisionDesktopInteractor, ObnevanVisionDesktopInteractor>();

                SimpleIoc.Default.Register<ICustomDialogManager, CustomDialogManager>();
                SimpleIoc.Default.Register<MeasurementViewModel>();
                SimpleIoc.Default.Register<SystemDiagnosticsTestViewModel>();
                SimpleIoc.Default.Register<SoundEffectService>();
                SimpleIoc.Default.Register<IProjectService, ProjectService>();
                SimpleIoc.Default.Register<ITelemetryService, TelemetryService>();
                SimpleIoc.Default.Register<IProjectPlanRepository, ProjectPlanRepository>();
                SimpleIoc.Default.Register<SettingsInformationViewModel>();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ioc register error:" + ex.Message);
            }
        }

        /// <summary>
        /// Gets a reference to the main window view model.
        /// </summary>
        /// <value>The main window view model instance.</value>
        public MainWindowViewModel MainWindowViewModel => ServiceLocator.Current.GetInstance<MainWindowViewModel>();

        /// <summary>
        /// Gets a reference to the settings view model.
        /// </summary>
        /// <value>The settings view model  instance.</value>
        public SettingsViewModel SettingsViewModel => ServiceLocator.Current.GetInstance<SettingsViewModel>();

        /// <summary>
        /// Gets the power view model.
        /// </summary>
        public PowerViewModel PowerViewModel => ServiceLocator.Current.GetInstance<PowerViewModel>();

        /// <summary>
        /// Gets the GPS position and orientation view model.
        /// </summary>
        public GPSPositonAndOrientationViewModel GPSPositonAndOrientationViewModel => ServiceLocator.Current.GetInstance<GPSPositonAndOrientationViewModel>();

        /// <summary>
        /// Gets the signal calibration view model.
        /// </summary>
        public SignalCalibrationViewModel SignalCalibrationViewModel => ServiceLocator.Current.GetInstance<SignalCalibrationViewModel>();

        /// <summary>
        /// Gets the display settings view model.
        /// </summary>
        public DisplaySettingsViewModel DisplaySettingsViewModel => ServiceLocator.Current.GetInstance<DisplaySettingsViewModel>();

        /// <summary>
        /// Gets the project setup view model.
        /// </summary>
        public ProjectsViewModel ProjectSetupViewModel => ServiceLocator.Current.GetInstance<ProjectsViewModel>();

        /// <summary>
        /// Gets the diagnostics view model.
        /// </summary>
        public DiagnosticsViewModel DiagnosticsViewModel => ServiceLocator.Current.GetInstance<DiagnosticsViewModel>();

        /// <summary>
        /// Gets the profile view model.
        /// </summary>
        public ProfileViewModel ProfileViewModel => ServiceLocator.Current.GetInstance<ProfileViewModel>();

        /// <summary>
        /// Gets the top view model.
        /// </summary>
        public TopViewModel TopViewModel => ServiceLocator.Current.GetInstance<TopViewModel>();

        /// <summary>
        /// Gets the map view model.
        /// </summary>
        public MapViewModel MapViewModel => ServiceLocator.Current.GetInstance<MapViewModel>();

        /// <summary>
        /// Gets the about view model.
        /// </summary>
        public AboutViewModel AboutViewModel => ServiceLocator.Current.GetInstance<AboutViewModel>();

        /// <summary>
        /// Gets the advanced settings view model.
        /// </summary>
        public AdvancedSettingsViewModel AdvancedSettingsViewModel => ServiceLocator.Current.GetInstance<AdvancedSettingsViewModel>();

        /// <summary>
        /// Gets the connection help view model.
        /// </summary>
        public ConnectionHelpViewModel ConnectionHelpViewModel => ServiceLocator.Current.GetInstance<ConnectionHelpViewModel>();

        /// <summary>
        /// Gets the new project dialog view model.
        /// </summary>
        public NewProjectDialogViewModel NewProjectDialogViewModel => ServiceLocator.Current.GetInstance<NewProjectDialogViewModel>();

        /// <summary>
        /// Gets the upgrade software view model.
        /// </summary>
        public UpgradeViewModel UpgradeViewModel => ServiceLocator.Current.GetInstance<UpgradeViewModel>();

        /// <summary>
        /// Gets the help and support view model.
        /// </summary>
        public HelpAndSupportViewModel HelpAndSupportViewModel => ServiceLocator.Current.GetInstance<HelpAndSupportViewModel>();

        /// <summary>
        /// Gets the antenna settings view model.
        /// </summary>
        public AntennaViewModel AntennaViewModel => ServiceLocator.Current.GetInstance<AntennaViewModel>();

        /// <summary>
        /// Gets the settings information view model.
        /// </summary>
        public SettingsInformationViewModel SettingsInformationViewModel => ServiceLocator.Current.GetInstance<SettingsInformationViewModel>();

        /// <summary>
        /// Gets the geometry view model.
        /// </summary>
        public GeometryViewModel GeometryViewModel => ServiceLocator.Current.GetInstance<GeometryViewModel>();

        /// <summary>
        /// Gets the advanced settings page view model.
        /// </summary>
        public AdvancedViewModel DemoViewModel => ServiceLocator.Current.GetInstance<AdvancedViewModel>();

        /// <summary>
        /// Gets the production view model.
        /// </summary>
        public ProductionViewModel ProductionViewModel => ServiceLocator.Current.GetInstance<ProductionViewModel>();

        /// <summary>
        /// Gets the home view model.
        /// </summary>
        public HomeViewModel HomeViewModel => ServiceLocator.Current.GetInstance<HomeViewModel>();

        /// <summary>
        /// Gets the measurement view model.
        /// </summary>
        public MeasurementViewModel MeasurementViewModel => ServiceLocator.Current.GetInstance<MeasurementViewModel>();

        /// <summary>
        /// Gets the plan view model.
        /// </summary>
        public PlanViewModel PlanViewModel => ServiceLocator.Current.GetInstance<PlanViewModel>();

        /// <summary>
        /// Gets the export view model.
        /// </summary>
        public ExportViewModel ExportViewModel => ServiceLocator.Current.GetInstance<ExportViewModel>();

        /// <summary>
        /// Gets the prepare view model.
        /// </summary>
        public PrepareViewModel PrepareViewModel => ServiceLocator.Current.GetInstance<PrepareViewModel>();

        /// <summary>
        /// Clean up the view models..
        /// </summary>
        public static void Cleanup()
        {
            // SimpleIoc.GetInstance creates an instance that was never requested, so this can
            // construct a view model just to clean it up. If a registration above failed before
            // one of these types was registered, this call throws and the later lines do not run.
            // Only these four view models are cleaned up here.
            SimpleIoc.Default.GetInstance<MainWindowViewModel>().Cleanup();
            SimpleIoc.Default.GetInstance<SettingsViewModel>().Cleanup();
            SimpleIoc.Default.GetInstance<AboutViewModel>().Cleanup();
            SimpleIoc.Default.GetInstance<UpgradeViewModel>().Cleanup();
        }
    }
}
