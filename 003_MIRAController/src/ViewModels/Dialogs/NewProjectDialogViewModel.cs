/*
 * Backs the new-project dialog. It lists standard and user templates, lets the user name the
 * project, and creates it from the chosen template under the project service's default folder. The
 * constructor has the service set up its templates, and Setup then loads them and resets the name.
 * The first command either creates the project or turns the result into Negative, then completes
 * Task. DeleteTemplate removes a template and reloads the list.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Models.Settings;
using MIRAController.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MIRAController.ViewModels.Dialogs
{
    public class NewProjectDialogViewModel : ViewModelBase, IDialogViewModel
    {
        public Task Task => _tcs.Task;
        private readonly TaskCompletionSource<bool> _tcs =
            new TaskCompletionSource<bool>();

        private readonly IProjectService _projectService;
        private MessageDialogResult _messageDialogResult;

        public ICommand DialogCommand { get; }

        public void Setup()
        {
            // Standard templates come before user templates in one new list. This runs on each
            // Setup, so the list reflects the service's current templates.
            this.Templates = new List<Project>().Concat(_projectService.StandardProjectTemplates).Concat(_projectService.UserProjectTemplates).ToList();
            this.DefaultProjectFolder = _projectService.DefaultProjectFolder;
            // Clears any name left from an earlier use of the same instance.
            this.NewProjectName = "";
        }

        private IList<Project> _templates;
        private Project _selectedTemplate;
        /// <summary>
        /// Starts collapsed with a fixed message text. Both are plain bindable properties that this
        /// code does not change.
        /// </summary>
        private Visibility _projectNamingWarningVisibility = Visibility.Collapsed;
        private string _projectNamingWarningText = "Warning! Project name invalid!";


        public NewProjectDialogViewModel(IProjectService projectService)
        {
            DialogCommand = new RelayCommand<MessageDialogResult>(this.OnDialogCommandExecute, result => true);
            _projectService = projectService;
            // Runs before Setup, which reads the template lists this call prepares.
            projectService.SetupProjectTemplates();
        }

        public MessageDialogResult MessageDialogResult
        {
            get { return this._messageDialogResult; }
            set
            {
                this._messageDialogResult = value;
                this.RaisePropertyChanged();
            }
        }

        public IList<Project> Templates
        {
            get
            {
                return _templates;
            }
            set
            {
                _templates = value;
                RaisePropertyChanged("Templates");
            }
        }

        public Project SelectedTemplate
        {
            get
            {
                return _selectedTemplate;
            }
            set
            {
                _selectedTemplate = value;
                RaisePropertyChanged("SelectedTemplate");
            }
        }

        public Visibility ProjectNamingWarningVisibility
        {
            get
            {
                return _projectNamingWarningVisibility;
            }
            set
            {
                _projectNamingWarningVisibility = value;
                RaisePropertyChanged("ProjectNamingWarningVisibility");
            }
        }

        public string ProjectNamingWarningText
        {
            get
            {
                return _projectNamingWarningText;
            }
            set
            {
                _projectNamingWarningText = value;
                RaisePropertyChanged("ProjectNamingWarningText");
            }
        }

        private string _defaultProjectFolder;
        public string DefaultProjectFolder
        {
            get { return _defaultProjectFolder; }
            set
            {
                _defaultProjectFolder = value;
                RaisePropertyChanged("DefaultProjectFolder");
            }
        }

        private string _newProjectName;
        public string NewProjectName
        {
            get { return _newProjectName; }
            set
            {
                _newProjectName = value;
                RaisePropertyChanged("NewProjectName");
            }
        }

        private void OnDialogCommandExecute(MessageDialogResult messageDialogResult)
        {
            // Only the first command counts, and Task completes once the project is created (or its
            // creation has failed).
            if (_tcs.Task.IsCompleted)
            {
                return;
            }

            try
            {
                this.MessageDialogResult = messageDialogResult;
                if (this.MessageDialogResult == MessageDialogResult.Affirmative)
                {
                    // The path uses the service's DefaultProjectFolder, not the bindable property,
                    // so edits to that property do not change where the project goes.
                    string path = Path.Combine(_projectService.DefaultProjectFolder, this.NewProjectName);
                    bool alreadyExists = Directory.Exists(path);
                    // An existing folder is never overwritten. An empty name also lands here when
                    // the default folder exists, because Path.Combine with an empty second part
                    // returns the folder itself.
                    if (alreadyExists)
                    {
                        // The downgraded result is what callers see. The finally block still
                        // completes Task, so the dialog closes with Negative.
                        this.MessageDialogResult = MessageDialogResult.Negative;
                        return;
                    }
                    // If SelectedTemplate is null or NewProject throws, the finally block still
                    // completes Task, and the exception reaches the command's caller.
                    _projectService.NewProject(this.SelectedTemplate.ProjectName, path);
                }
            }
            finally
            {
                _tcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// Each read returns a new command. It deletes the named template and rebuilds Templates in
        /// the same standard-then-user order.
        /// </summary>
        public RelayCommand<string> DeleteTemplate
        {
            get
            {
                return new RelayCommand<string>((templatename) =>
                {
                    _projectService.DeleteTemplate(templatename);
                    Templates = new List<Project>().Concat(_projectService.StandardProjectTemplates).Concat(_projectService.UserProjectTemplates).ToList();
                });
            }
        }
    }
}
