using System;
using System.Configuration;
using System.IO;
using System.Windows;
using CefSharp;
using CefSharp.SchemeHandler;
using GalaSoft.MvvmLight.Ioc;
using GARNOVIO;
using MIRAController.Models.Settings;
using MIRAController.Properties;
using MIRAController.Services;
using MIRAController.Utils;
using MIRAController.ViewModels;
using MIRAController.ViewModels.Setting;
using MIRAController.Views;
using NLog;

namespace MIRAController
{
    /// <summary>
    /// The program's start: the view-model locator (an application resource), the browser engine
    /// with the scheme that serves the local map page and the open project's map layers, the
    /// usage-tracking SDK, then the main window.
    /// </summary>
    public partial class App : Application
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private RUISDK _sdk;

        /// <summary>
        /// Demo mode (simulated MIRA system and positioning) as saved in the settings ("1" is on).
        /// Set before any locator exists, because the locator reads it once when it registers the
        /// services.
        /// </summary>
        public static bool RunInDemoMode { get; } = Settings.Default.RunInDemoMode == "1";

        /// <summary>True while a signal calibration runs.</summary>
        public static bool IsSignalCalibrating { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The locator registers every service and view model, so it comes first.
            _ = (ViewModelLocator)Resources["Locator"];
            // Created now, not when their page is first shown, so that they hear of the first
            // connection to the unit.
            SimpleIoc.Default.GetInstance<SignalCalibrationViewModel>();
            SimpleIoc.Default.GetInstance<PowerViewModel>();
            SimpleIoc.Default.GetInstance<ProductionViewModel>();

            var cefSettings = new CefSettings();
            cefSettings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = "customfileprotocol",
                DomainName = "map",
                SchemeHandlerFactory = new FolderSchemeHandlerFactory("Map")
            });
            cefSettings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = "customfileprotocol",
                DomainName = "project",
                SchemeHandlerFactory = new ProjectSchemeHandlerFactory(SimpleIoc.Default.GetInstance<IRdSettings>())
            });
            Cef.Initialize(cefSettings);

            _sdk = StartUsageTracking();
            SimpleIoc.Default.Register(() => _sdk);

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ViewModelLocator.Cleanup();
            if (_sdk != null)
            {
                _sdk.StopSDK(1);
                _sdk.Dispose();
            }
            Cef.Shutdown();
            base.OnExit(e);
        }

        /// <summary>
        /// Creates the usage-tracking SDK from the library in the program's folder, configures it
        /// with a configuration file under the user's application data and starts it.
        /// </summary>
        private static RUISDK StartUsageTracking()
        {
            var sdk = new RUISDK(false, AppDomain.CurrentDomain.BaseDirectory);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller");
            Directory.CreateDirectory(folder);
            var version = VersionHelper.GetCurrentApplicationVersionString();

            var result = sdk.CreateConfig(Path.Combine(folder, "usage.cfg"),
                ConfigurationManager.AppSettings["UsageTrackingProductId"],
                "MIRA Controller",
                ConfigurationManager.AppSettings["UsageTrackingServerUrl"],
                0, "", false, false);
            if (result == FENNOVOResult.Ok)
            {
                result = sdk.SetProductData("Standard", "en", version, version);
            }
            if (result == FENNOVOResult.Ok)
            {
                result = sdk.StartSDK();
            }
            if (result != FENNOVOResult.Ok)
            {
                Logger.Error($"Usage tracking did not start: {result}");
            }
            return sdk;
        }
    }
}
