/*
 * Backs the export tab. It lists the export formats, shows the SEGY filter option only while SEGY
 * is selected, and runs an export when the command fires. The command builds the project from the
 * last project folder and name in application settings. The desktop format is handed to the
 * view-model helper with the working directory. Every other format goes to the project service
 * while an indeterminate progress dialog is shown, and the returned result code picks the message
 * dialog. IsExportButtonEnabled is cleared for the whole run and set again at its end, so a second
 * trigger during an export returns at once.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Properties;
using MIRAController.Services;
using MIRAController.Utils.Navigation;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace MIRAController.ViewModels
{
    public class ExportViewModel : ViewModelBase, IPageViewModel
    {
        private IProjectService _projectService;
        private readonly IRdSettings _rdSettings;
        public ViewModelHelper _viewModelHelper { get; }

        #region UI variables
        private bool _selected;
        /// <summary>
        /// Check if the workflow tab is selected by the user
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set { _selected = value; RaisePropertyChanged(nameof(Selected)); }
        }

        /// <summary>
        /// Public backing field of IsSelectable; writing it directly changes the value without
        /// raising a change notification.
        /// </summary>
        public bool _isSelectable;
        /// <summary>
        /// Check if the workflow tab is able to be selected by the user
        /// </summary>
        public bool IsSelectable
        {
            get => _isSelectable;
            set { _isSelectable = value; RaisePropertyChanged(nameof(IsSelectable)); }
        }

        /// <summary>
        /// Starts true so the first export can run; the command flips it off and on around each
        /// run.
        /// </summary>
        private bool _isExportButtonEnabled = true;

        /// <summary>
        /// Entries appear in this order in the list, and the default selection below is the first
        /// of them.
        /// </summary>
        private ObservableCollection<ProjectConverters> _exportOptions = new ObservableCollection<ProjectConverters>
        {
            ProjectConverters.OBNEVANVisionDesktop,
            ProjectConverters.RSlicer,
            ProjectConverters.GPRSlice,
            ProjectConverters.RslicerWithoutPositioning,
            ProjectConverters.SEGY
        };

        /// <summary>
        /// OBNEVANVisionDesktop is not SEGY, so the filter option starts out collapsed to match this
        /// default.
        /// </summary>
        private ProjectConverters _selectedProjectConvertion = ProjectConverters.OBNEVANVisionDesktop;

        private bool _useFilterSettingsForSEGYExport;

        private Visibility _exportWithFilterVisibility = Visibility.Collapsed;

        private string _projectFolderPath;


        public ExportViewModel(IProjectService projectService, IRdSettings rdSettings, ViewModelHelper viewModelHelper)
        {
            // The page name is the text of the Export tab enum value, so it matches that
            // enumeration by string.
            Name = WorkflowTabs.TabView.Export.ToString();
            _projectService = projectService;
            _rdSettings = rdSettings;
            _viewModelHelper = viewModelHelper;
        }

        /// <summary>
        /// Check if the export button should be enabled or not
        /// </summary>
        public bool IsExportButtonEnabled
        {
            get => _isExportButtonEnabled;
            set { _isExportButtonEnabled = value; RaisePropertyChanged(nameof(IsExportButtonEnabled)); }
        }

        /// <summary>
        /// Command for exporting the current project
        /// </summary>
        public RelayCommand<object> ExportProjectCommand => new RelayCommand<object>(async (param) =>
        {
            // The handler is async, so it can be invoked again while an earlier run is still
            // awaiting; this flag turns such calls into no-ops.
            if (!IsExportButtonEnabled)
            {
                return;
            }

            IsExportButtonEnabled = false;
            // Project file path is folder plus name plus ".yml", e.g. folder C:\data and name
            // Survey give C:\data\Survey.yml.
            Project projectParam = new Project
            {
                Path = Path.Combine(Settings.Default.LastProjectPath, Settings.Default.LastProjectName + ".yml"),
                ProjectName = Settings.Default.LastProjectName
            };

            IDialogCoordinator dialogCoordinator = DialogCoordinator.Instance;
            // param must be a boxed ProjectConverters. Any other type fails the cast.
            // OBNEVANVisionDesktop is not converted here: the working directory is handed to the
            // desktop import, with no progress dialog and no result message.
            if ((ProjectConverters)param == ProjectConverters.OBNEVANVisionDesktop)
            {
                // No progress dialog or result check here; the button is re-enabled as soon as the
                // helper call completes.
                await _viewModelHelper.TryOpenObnevanVisionDesktopStartingImporting(_rdSettings.WorkingProjectDirectory);
                IsExportButtonEnabled = true;
                return;
            }

            // Converter first, project second: the service receives both packed into one object
            // array in this order.
            object[] exportParam = { param, projectParam };
            // The dialog is not cancellable and hides without animation, so the user waits until
            // the service call returns.
            ProgressDialogController progressDialog = await dialogCoordinator.ShowProgressAsync(this, "Converter",
                "Project conversion in progress", false, new MetroDialogSettings
                {
                    AnimateHide = false
                });

            // No progress value is ever set, so the bar runs indeterminate for the whole
            // conversion.
            progressDialog.SetIndeterminate();

            (Services.ProjectService.ExportResults result, string extraInfo) = await _projectService.ExportProject(exportParam);

            // The progress dialog is closed before any result message is opened.
            await progressDialog.CloseAsync();

            // Success and PartlyNotConverted show extraInfo followed by a note that output is in
            // the project folder.
            if (result == Services.ProjectService.ExportResults.Success)
            {
                await dialogCoordinator.ShowMessageAsync(this, "Project converted", extraInfo + "\n\n(export data available in project folder)", MessageDialogStyle.Affirmative, new MetroDialogSettings
                {
                    AnimateShow = false
                });
            }
            else if (result == Services.ProjectService.ExportResults.NotConverted)
            {
                // Here extraInfo is used as the project name inside the message.
                await dialogCoordinator.ShowMessageAsync(this, "Project not converted", "No swaths found for project '" + extraInfo + "', conversion ignored", MessageDialogStyle.Affirmative, new MetroDialogSettings
                {
                    AnimateShow = false
                });
            }
            else if (result == Services.ProjectService.ExportResults.PartlyNotConverted)
            {
                await dialogCoordinator.ShowMessageAsync(this, "Project partly (not all swaths) converted", extraInfo + "\n\n(export data available in project folder)", MessageDialogStyle.Affirmative, new MetroDialogSettings
                {
                    AnimateShow = false
                });
            }
            else if (result == Services.ProjectService.ExportResults.Problem)
            {
                await dialogCoordinator.ShowMessageAsync(this, "Project conversion failed", extraInfo, MessageDialogStyle.Affirmative, new MetroDialogSettings
                {
                    AnimateShow = false
                });
            }
            else if (result == Services.ProjectService.ExportResults.ProjectConversionException)
            {
                // The two exception cases use default dialog settings, so the message shows with
                // its normal animation.
                await dialogCoordinator.ShowMessageAsync(this, "Could not convert project", "Project could not be converted. " + extraInfo + " Check the project folder for possible errors and correct those before trying a new conversion.", MessageDialogStyle.Affirmative, new MetroDialogSettings());
            }
            else if (result == Services.ProjectService.ExportResults.Exception)
            {
                await dialogCoordinator.ShowMessageAsync(this, "Could not convert project", "Project conversion failed: " + extraInfo + ". See log for more information", MessageDialogStyle.Affirmative, new MetroDialogSettings());
            }

            // Reached for every result, including any value none of the branches match, which
            // shows no message.
            IsExportButtonEnabled = true;
        }, false);

        #endregion

        #region Interface functions and properperties
        public string Name { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// Replacing the collection swaps the whole list and notifies the view.
        /// </summary>
        public ObservableCollection<ProjectConverters> ExportOptions
        {
            get => _exportOptions;
            set { _exportOptions = value; RaisePropertyChanged(nameof(ExportOptions)); }
        }

        /// <summary>
        /// Setting a format first updates the filter option's visibility, then raises the selection
        /// change: SEGY shows it, any other format collapses it.
        /// </summary>
        public ProjectConverters SelectedProjectConvertion
        {
            get => _selectedProjectConvertion;
            set
            {
                _selectedProjectConvertion = value;

                if (_selectedProjectConvertion.Equals(ProjectConverters.SEGY))
                {
                    ExportWithFilterVisibility = Visibility.Visible;
                }
                else
                {
                    ExportWithFilterVisibility = Visibility.Collapsed;
                }

                RaisePropertyChanged(nameof(SelectedProjectConvertion));
            }
        }

        public bool UseFilterSettingsForSEGYExport
        {
            get => _useFilterSettingsForSEGYExport;
            set { _useFilterSettingsForSEGYExport = value; RaisePropertyChanged(nameof(UseFilterSettingsForSEGYExport)); }
        }

        public Visibility ExportWithFilterVisibility
        {
            get => _exportWithFilterVisibility;
            set { _exportWithFilterVisibility = value; RaisePropertyChanged(nameof(ExportWithFilterVisibility)); }
        }

        public string ProjectFolderPath
        {
            get => _projectFolderPath;
            set { _projectFolderPath = value; RaisePropertyChanged(nameof(ProjectFolderPath)); }
        }

        public void Setup()
        {
            // Read again on every Setup, so the shown folder follows the current working project
            // directory.
            ProjectFolderPath = _rdSettings.WorkingProjectDirectory;
        }

        public void TearDown()
        {
        }
        #endregion
    }
}
