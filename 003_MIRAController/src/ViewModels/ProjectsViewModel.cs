/*
 * Backs the projects page: it loads projects from the project service, keeps a filtered and sorted
 * copy for display, and exposes commands to open, delete, export, sort and template projects.
 * Projects holds the full list from the service, and FilteredProjects is rebuilt from it whenever
 * SearchText or the sort settings change. The list is first filled by Setup, and again after a
 * delete or a folder change. Dialogs are shown through MahApps dialog coordinators, while all file
 * work is delegated to IProjectService and ViewModelHelper.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.ViewModels.Dialogs;
using MIRAController.Views.Dialogs;

namespace MIRAController.ViewModels
{
    public class ProjectsViewModel : ViewModelBase, IPageViewModel
    {
        public string _defaultProjectFolder;
        private ObservableCollection<Project> _projects;
        private readonly IRdSettings _rdSettings;
        private IProjectService _projectService;
        private readonly ViewModelHelper _viewModelHelper;
        private bool _selected;
        private bool _showSingleProfilesExportMenuItem;
        /// <summary>
        /// Display list; it is replaced by a new collection on each filter or sort, so bindings
        /// follow the property change rather than item changes.
        /// </summary>
        private ObservableCollection<Project> _filteredProjects;
        public ICommand CreateNewProject { get; set; }

        /// <summary>
        /// Holds every SortingMethod value, None included, as listed by Enum.GetValues.
        /// </summary>
        public ObservableCollection<SortingMethod> SortingMethods { get; set; } =
            new ObservableCollection<SortingMethod>(Enum.GetValues(typeof(SortingMethod)).Cast<SortingMethod>());

        public enum SortingMethod { None = -1, Name, CreatedDate, Size, Swath, LastModifiedDate}
        /// <summary>
        /// Initial order is most recently modified first, because _isDescending starts true.
        /// </summary>
        private SortingMethod _currentSortMethod = SortingMethod.LastModifiedDate;
        private bool _isDescending = true;

        /// <summary>
        /// Templates are set up at construction, but no projects are loaded here; the list stays
        /// null until Setup or a later reload.
        /// </summary>
        public ProjectsViewModel(IRdSettings rdSettings, IProjectService projectService, ViewModelHelper viewModelHelper)
        {
            Name = "Projects";
            _showSingleProfilesExportMenuItem = false;
            _projectService = projectService;
            _viewModelHelper = viewModelHelper;
            _projectService.SetupProjectTemplates();
            CreateNewProject = new RelayCommand<MessageDialogResult>
                (OnCreateNewProject, result => true);

            _rdSettings = rdSettings;
            // Projects is still null at this point, so FilteredProjects starts null.
            FilteredProjects = Projects;
            // Goes through the SearchText setter; FilterProjects returns at once because Projects
            // is null.
            SearchText = "";
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }

        /// <summary>
        /// Always reports true; assignments are ignored.
        /// </summary>
        public bool IsSelectable { get => true; set { } }
        public string Name { get; set; }
        private bool _isEnabled = true;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        public ObservableCollection<Project> Projects
        {
            get => _projects;
            set
            {
                _projects = value;
                RaisePropertyChanged(nameof(Projects));
            }
        }

        public bool ShowSingleProfilesExportMenuItem
        {
            get => _showSingleProfilesExportMenuItem;
            set
            {
                _showSingleProfilesExportMenuItem = value;
                RaisePropertyChanged(nameof(ShowSingleProfilesExportMenuItem));
            }
        }

        /// <summary>
        /// Read from the service on each access, so code that changes the folder must raise
        /// DefaultLocation itself.
        /// </summary>
        public string DefaultLocation => _projectService.DefaultProjectFolder;
        /// <summary>
        /// Each get creates a new command; the parameter must be an object array with the converter
        /// at index 0.
        /// </summary>
        public RelayCommand<object> ExportProjectCommand
        {
            get
            {
                return new RelayCommand<object>(async param =>
                {
                    // A parameter that is not an object array gives null here and fails at the
                    // indexer.
                    object[] parameters = ((param as Object[]));
                    ProjectConverters converter = (ProjectConverters)parameters[0];
                    // This converter does no conversion here; it hands the folder that holds the
                    // project at index 1 to the external import.
                    if (converter == ProjectConverters.OBNEVANVisionDesktop)
                    {
                        string folderPath = Path.GetDirectoryName(((Project)parameters[1]).Path);
                        await _viewModelHelper.TryOpenObnevanVisionDesktopStartingImporting(folderPath);
                    }
                    else
                    {
                        IDialogCoordinator dialog = DialogCoordinator.Instance;
                        // The progress dialog cannot be cancelled and spins indeterminately,
                        // because ExportProject reports no progress.
                        ProgressDialogController progressDialog = await dialog.ShowProgressAsync(this, "Converter", "Project conversion in progress", false, new MetroDialogSettings { AnimateHide = false });
                        progressDialog.SetIndeterminate();
                        (ProjectService.ExportResults result, string extraInfo) = await _projectService.ExportProject(param);
                        // Closed before any result message, so the two dialogs never overlap.
                        await progressDialog.CloseAsync();
                        if (result == ProjectService.ExportResults.Success)
                        {
                            await dialog.ShowMessageAsync(this, "Project converted", extraInfo, MessageDialogStyle.Affirmative, new MetroDialogSettings { AnimateShow = false });
                        }
                        else if (result == ProjectService.ExportResults.NotConverted)
                        {
                            // For NotConverted, extraInfo is used as the project name in the
                            // message rather than as a detail text.
                            await dialog.ShowMessageAsync(this, "Project not converted", "No swaths found for project '" + extraInfo + "', conversion ignored", MessageDialogStyle.Affirmative, new MetroDialogSettings { AnimateShow = false });
                        }
                        else if (result == ProjectService.ExportResults.PartlyNotConverted)
                        {
                            await dialog.ShowMessageAsync(this, "Project partly (not all swaths) converted", extraInfo, MessageDialogStyle.Affirmative, new MetroDialogSettings { AnimateShow = false });
                        }
                        else if (result == ProjectService.ExportResults.Problem)
                        {
                            await dialog.ShowMessageAsync(this, "Project conversion failed", extraInfo, MessageDialogStyle.Affirmative, new MetroDialogSettings { AnimateShow = false });
                        }
                        else if (result == ProjectService.ExportResults.ProjectConversionException)
                        {
                            await dialog.ShowMessageAsync(this, "Could not convert project", "Project could not be converted. " + extraInfo + " Check the project folder for possible errors and correct those before trying a new conversion.", MessageDialogStyle.Affirmative, new MetroDialogSettings { });
                        }
                        else if (result == ProjectService.ExportResults.Exception)
                        {
                            await dialog.ShowMessageAsync(this, "Could not convert project", "Project conversion failed: " + extraInfo + ". See log for more information", MessageDialogStyle.Affirmative, new MetroDialogSettings { });
                        }
                    }
                }, false);
            }
        }

        /// <summary>
        /// The path is a project path whose parent directory identifies the project folder.
        /// </summary>
        public RelayCommand<string> DeleteProjectCommand
        {
            get
            {
                return new RelayCommand<string>(async (string path) =>
                {
                    IDialogCoordinator dialog = DialogCoordinator.Instance;
                    // Plain string comparison of full paths, so the working project is only
                    // protected when both strings match exactly.
                    if (Directory.GetParent(path).FullName == _rdSettings.WorkingProjectDirectory)
                    {
                        await dialog.ShowMessageAsync(this, "Could not delete project", "Project '" + path + "' is current working project and can not be deleted.", MessageDialogStyle.Affirmative, new MetroDialogSettings { });
                        return;
                    }
                    // Cancel holds the default focus, so pressing Enter does not delete.
                    MessageDialogResult confirmDeletion = await dialog.ShowMessageAsync(this, "Delete", "Delete project " + path + "?", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings { AffirmativeButtonText = "Delete project and all files", NegativeButtonText = "Cancel", DefaultButtonFocus = MessageDialogResult.Canceled });
                    if (confirmDeletion == MessageDialogResult.Affirmative)
                    {
                        if (_projectService.DeleteProject(path))
                        {
                            // Reloads from the service instead of removing one item, so the list
                            // matches the file system after deletion.
                            Projects = _projectService.GetAllProjects();
                            FilteredProjects = Projects;
                            // Setting SearchText runs FilterProjects, which copies Projects and
                            // re-sorts it with the current method, so the search box is cleared
                            // and order is kept.
                            SearchText = "";
                        }
                        else
                        {
                            await dialog.ShowMessageAsync(this, "Could not delete project", "Make sure that project '" + path + "' has not already been deleted from filesystem and that no files or directory is open in file browser or an editor.", MessageDialogStyle.Affirmative, new MetroDialogSettings { });
                        }
                    }
                });
            }
        }

        public ObservableCollection<Project> FilteredProjects
        {
            get => _filteredProjects;
            set
            {
                _filteredProjects = value;
                RaisePropertyChanged(nameof(FilteredProjects));
            }
        }

        private string _searchText = "";

        /// <summary>
        /// Every assignment refilters and resorts, even when the value is unchanged.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                FilterProjects();
                RaisePropertyChanged(nameof(SearchText));
            }
        }

        /// <summary>
        /// Returns without change while Projects is null; otherwise it builds FilteredProjects from
        /// Projects and then applies the current sort.
        /// </summary>
        private void FilterProjects()
        {
            if (Projects == null)
            {
                return;
            }
         
            // Whitespace-only text counts as no filter, so all projects are shown.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                FilteredProjects = new ObservableCollection<Project>(Projects); 
            }
            else
            {
                // Case-insensitive substring match on the project name: searching "ROAD" keeps
                // "Main road survey" and drops "Bridge".
                FilteredProjects = new ObservableCollection<Project>(Projects.Where(p => p.ProjectName.ToLowerInvariant().Contains(SearchText.ToLowerInvariant())));
            }
            // Sorting runs on the new filtered copy, so the filter never loses the chosen order.
            SortProjects(_currentSortMethod);
        }

        /// <summary>
        /// Shows the new-project dialog; its view model gets the same project service, and any
        /// exception is written to the console only.
        /// </summary>
        private async void OnCreateNewProject(MessageDialogResult messageDialogResult)
        {
            try
            {
                CustomDialogManager dialog = new CustomDialogManager();
                NewProjectDialog newProjectDialog = new NewProjectDialog { DataContext = new NewProjectDialogViewModel(_projectService) };
                await dialog.ShowDialogAsync(newProjectDialog, new MetroDialogSettings());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
        /// <summary>
        /// Each sort command calls ToggleProjectSortDirection with its own method.
        /// </summary>
        public ICommand SortByNameCommand
        {
            get
            {
                return new RelayCommand(()=> {
                        ToggleProjectSortDirection(SortingMethod.Name);
                    },
                    false);
            }
        }

        public ICommand SortByCreatedDateCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        ToggleProjectSortDirection(SortingMethod.CreatedDate);
                    },
                    false);
            }
        }

        public ICommand SortByLastModifiedDateCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        ToggleProjectSortDirection(SortingMethod.LastModifiedDate);
                    },
                    false);
            }
        }

        public ICommand SortBySizeCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        ToggleProjectSortDirection(SortingMethod.Size);
                    },
                    false);
            }
        }

        public ICommand SortBySwathCountCommand
        {
            get
            {
                return new RelayCommand(() =>
                    {
                        ToggleProjectSortDirection(SortingMethod.Swath);
                    },
                    false);
            }
        }

        /// <summary>
        /// Clicking the active sort again reverses it, while a new sort starts descending. Example:
        /// with LastModifiedDate descending, Name gives Name descending, and Name again gives Name
        /// ascending.
        /// </summary>
        private void ToggleProjectSortDirection(SortingMethod sortMethod)
        {
            // Nothing is sorted and the sort state is left unchanged until a list exists.
            if (FilteredProjects == null)
            {
                return;
            }
            if (_currentSortMethod == sortMethod)
            {
                IsDescending = !_isDescending;
            }
            else
            {
                IsDescending = true;
            }
            // The state is updated before sorting, so the next FilterProjects reuses this method
            // and direction.
            CurrentSortMethod = sortMethod;
            SortProjects(sortMethod);
        }

        /// <summary>
        /// Orders FilteredProjects by the given key in the direction held in _isDescending; ties
        /// keep their previous relative order because OrderBy is stable.
        /// </summary>
        private void SortProjects(SortingMethod sortMethod)
        {
            IOrderedEnumerable<Project> sortedFilteredProjects;
            if (sortMethod == SortingMethod.Name)
            {
                sortedFilteredProjects = _isDescending
                    ? FilteredProjects.OrderByDescending(p => p.ProjectName)
                    : FilteredProjects.OrderBy(p => p.ProjectName);
            }
            else if (sortMethod == SortingMethod.Size)
            {
                sortedFilteredProjects = _isDescending
                    ? FilteredProjects.OrderByDescending(p => p.Size)
                    : FilteredProjects.OrderBy(p => p.Size);
            }
            else if (sortMethod == SortingMethod.Swath)
            {
                sortedFilteredProjects = _isDescending
                    ? FilteredProjects.OrderByDescending(p => p.SwathCount)
                    : FilteredProjects.OrderBy(p => p.SwathCount);
            }
            else if (sortMethod == SortingMethod.CreatedDate)
            {
                sortedFilteredProjects = _isDescending
                    ? FilteredProjects.OrderByDescending(p => p.CreatedDateTime)
                    : FilteredProjects.OrderBy(p => p.CreatedDateTime);
            }
            else if (sortMethod == SortingMethod.LastModifiedDate)
            {
                sortedFilteredProjects = _isDescending
                    ? FilteredProjects.OrderByDescending(p => p.LastModified)
                    : FilteredProjects.OrderBy(p => p.LastModified);
            }
            else
            {
                // None, or any unmatched value, leaves the list in its current order.
                return;
            }
            // Replacing the collection raises FilteredProjects so the view redraws in the new
            // order.
            FilteredProjects = new ObservableCollection<Project>(sortedFilteredProjects);
        }

        /// <summary>
        /// The path identifies the project whose settings become the template.
        /// </summary>
        public RelayCommand<string> SaveProjectTemplateCommand
        {
            get
            {
                return new RelayCommand<string>(
                    async (string path) =>
                    {
                        IDialogCoordinator dialog = DialogCoordinator.Instance;
                        string newTemplateName = await dialog.ShowInputAsync(this, "Save template", "Save project settings as template", new MetroDialogSettings { ColorScheme = MetroDialogColorScheme.Theme });
                        // Null means the input dialog was cancelled, so nothing is saved and no
                        // message appears.
                        if (newTemplateName == null)
                        {
                            return;
                        }
                        // Only the exact empty string is refused; any other name is passed to
                        // SaveProjectTemplate inside the else-if condition, so the save is
                        // attempted there, and only a FileAlreadyExists result leads to the
                        // overwrite prompt.
                        if (newTemplateName.Equals(""))
                        {
                            await dialog.ShowMessageAsync(this, "Could not create template",
                                        "Can not create template with empty name.", MessageDialogStyle.Affirmative);
                        }
                        else if (_projectService.SaveProjectTemplate(path, newTemplateName) == ProjectService.SaveTemplateResults.FileAlreadyExists)
                        {
                            // The template is replaced only after an affirmative answer; cancel
                            // leaves the existing one.
                            MessageDialogResult overWriteTemplateResult = await dialog.ShowMessageAsync(this, "Template already exists", "There is already a template saved with this name. Press OK to overwrite or cancel to abort.", MessageDialogStyle.AffirmativeAndNegative);
                            if (overWriteTemplateResult == MessageDialogResult.Affirmative)
                            {
                                _projectService.OverWriteTemplate(path, newTemplateName);
                            }
                        }
                    }
                    );
            }
        }

        public SortingMethod CurrentSortMethod
        {
            get => _currentSortMethod;
            set
            {
                _currentSortMethod = value;
                RaisePropertyChanged(nameof(CurrentSortMethod));
            }
        }

        public bool IsDescending
        {
            get => _isDescending;
            set
            {
                _isDescending = value;
                RaisePropertyChanged(nameof(IsDescending));
            }
        }

        /// <summary>
        /// Opening, including any checks or dialogs, is left entirely to ViewModelHelper.
        /// </summary>
        public RelayCommand<string> OpenProjectFromPathCommand
        {
            get
            {
                return new RelayCommand<string>(async (string path) =>
                {
                    await _viewModelHelper.HandleProjectOpeningAsync(path);
                });
            }
        }

        /// <summary>
        /// The list is reloaded only when the service reports that the folder changed.
        /// </summary>
        public RelayCommand ChangeFolder
        {
            get
            {
                return new RelayCommand(() =>
                {
                    if (_projectService.ChangeFolder())
                    {
                        Projects = _projectService.GetAllProjects();
                        FilteredProjects = Projects;
                        SearchText = "";
                        // Raised because DefaultLocation is computed from the service and would
                        // otherwise show the old folder.
                        RaisePropertyChanged(nameof(DefaultLocation));
                    }
                });
            }

        }

        /// <summary>
        /// First full load of the page: it fetches all projects and shows them in the current sort
        /// order.
        /// </summary>
        public void Setup()
        {
            Projects = _projectService.GetAllProjects();
            // The SearchText setter already filters and sorts a copy of the list, but the next
            // line replaces that copy.
            SearchText = "";
            // FilteredProjects now points at the unsorted Projects collection itself.
            FilteredProjects = Projects;
            // This final sort builds a new collection in the current order, so Projects is not
            // reordered and the page opens sorted.
            SortProjects(_currentSortMethod);
        }

        /// <summary>
        /// Nothing is released or reset, so filter, sort and lists stay as they were until the next
        /// Setup.
        /// </summary>
        public void TearDown()
        {
        }
    }
}
