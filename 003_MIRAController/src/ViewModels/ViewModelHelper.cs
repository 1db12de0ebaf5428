/*
 * Provides two workflows for view models: opening a project and announcing the result, and
 * starting the external desktop application with a project folder. A project load reports its
 * result through a ProjectChangedNotification on the default messenger. A failed load becomes a
 * log entry, a telemetry record and a message box. Launching the desktop application reacts to its
 * reported AppState by offering a download dialog, or a restart when it is already running, and
 * returns the final state.
 */
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Services;
using MIRAController.ViewModels.Dialogs;
using MIRAController.Views.Dialogs;
using GalaSoft.MvvmLight.Messaging;
using static MIRAController.Services.ObnevanVisionDesktopInteractor;

namespace MIRAController.ViewModels
{
    public class ViewModelHelper
    {
        private readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ISoftwareVersionService _softwareVersionService;
        private readonly IObnevanVisionDesktopInteractor _obnevanVisionDesktop;
        private readonly ICustomDialogManager _customDialogManager;
        private readonly IProjectService _projectService;
        private readonly ITelemetryService _telemetryService;
        
        public ViewModelHelper(
            ISoftwareVersionService softwareVersionService, 
            IObnevanVisionDesktopInteractor obnevanVisionDesktopInteractor, 
            ICustomDialogManager customDialogManager, 
            IProjectService projectService, 
            ITelemetryService telemetryService)
        {
            _softwareVersionService = softwareVersionService;
            _obnevanVisionDesktop = obnevanVisionDesktopInteractor;
            _customDialogManager = customDialogManager;
            _projectService = projectService;
            _telemetryService = telemetryService;
        }


        public async Task HandleProjectOpeningAsync(string projectFilePath)
        {
            try
            {
                // OpenProject's result becomes IsProjectSetup, and ProjectPath is the folder part
                // of the path: "C:\data\site.proj" gives "C:\data". A path with no backslash makes
                // Substring throw, which is handled below like any other load failure.
                var setupStatus = await _projectService.OpenProject(projectFilePath);
                var projectNotification = new ProjectChangedNotification
                {
                    IsProjectSetup = setupStatus,
                    ProjectPath = projectFilePath.Substring(0, projectFilePath.LastIndexOf('\\'))
                };
                
                Messenger.Default.Send(projectNotification);
            }
            catch (Exception applicationException)
            {
                // Every exception stops here, so callers awaiting this method never see a failed
                // load as an exception.
                var exceptionType = applicationException.GetType();
                _logger.Error(applicationException, "Unable to load project");
                _telemetryService.TrackException(applicationException);

                MessageBox.Show(
                    $"Unable to load project due to a technical error ({exceptionType} with message \"{applicationException.Message}\")",
                    "Load project failure",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.OK,
                    MessageBoxOptions.DefaultDesktopOnly);
            }
        }

        public async Task<ObnevanVisionDesktopInteractor.AppState> TryOpenObnevanVisionDesktopStartingImporting(string projectFolderPath)
        {
            // The state from this first Open is returned unless a restart is confirmed and
            // succeeds. Declining the restart, or an ApplicationClosureException, leaves
            // AlreadyRunning as the result.
            var result = _obnevanVisionDesktop.Open(projectFolderPath);

            if(result == ObnevanVisionDesktopInteractor.AppState.NotInstalled)
            {
                await ShowObnevanVisionDesktopDownloadDialog();
            }
            else if (result == AppState.AlreadyRunning)
            {
                if(await _customDialogManager.ShowConfirmDialogAsync("GARTAREL Vision Desktop", "The application is already running and will have to be restarted to import this project.\n\nDo you want to restart GARTAREL Vision Desktop and import the project?"))
                {
                    try
                    {
                        // The running instance is closed before the second Open, and only that
                        // second call replaces result.
                        await _obnevanVisionDesktop.CloseAsync();
                        result = _obnevanVisionDesktop.Open(projectFolderPath);
                    }
                    catch(ApplicationClosureException)
                    {
                        await _customDialogManager.ShowAcknowledgeDialogAsync(
                            "GARTAREL Vision Desktop", 
                            "Unable to close GARTAREL Vision Desktop, please try to stop it manually and export the project again.");
                    }
                }
            }

            return result;
        }

        private async Task ShowObnevanVisionDesktopDownloadDialog()
        {
            // Only SoftwareVersionCommunicationException is caught. In that case the dialog opens
            // with the URL left at its initial value, while other exceptions propagate to the
            // caller. The dialog's view model also carries the expected executable path.
            var downloadUrl = "";

            try
            {
                downloadUrl = await _softwareVersionService.GetObnevanVisionDesktopDownloadUrlAsync();
            }
            catch (SoftwareVersionCommunicationException e)
            {
                _logger.Warn(e, "Unable to fetch download url for OBNEVAN Vision desktop");
            }

            var downloadObnevanVisionDesktopViewModel = new DownloadObnevanVisionDesktopViewModel
            {
                ObnevanVisionDownloadUrl = downloadUrl,
                ExpectedObnevanVisionExePath = _obnevanVisionDesktop.ExpectedObnevanVisionExePath
            };

            await _customDialogManager.ShowDialogAsync<DownloadObnevanVisionDesktopDialog>(downloadObnevanVisionDesktopViewModel, new MetroDialogSettings());
        }
    }
}
