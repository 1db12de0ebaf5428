/*
 * Drives the start page. It lists up to three most recently modified projects in a continue
 * dropdown, opens a chosen project or the project browser, and starts the new-project dialog.
 * Setup must run before the view reads MostRecentProjects or ContinueButtonEnabled, because it
 * fills the list both depend on. The dropdown state is a plain flag that the commands flip and
 * announce by hand. A background image is picked at random at construction and can be cycled by a
 * hidden command.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using MahApps.Metro.Controls.Dialogs;
using MIRAController.Messages;
using MIRAController.Models.Settings;
using MIRAController.Services;
using MIRAController.ViewModels.Dialogs;
using MIRAController.Views.Dialogs;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using System.Threading.Tasks;

namespace MIRAController.ViewModels
{
    public class HomeViewModel : ViewModelBase, IPageViewModel
    {
        private readonly IProjectService _projectService;
        private readonly ViewModelHelper _viewModelHelper;
        private ObservableCollection<Project> _projects;
        /// <summary>
        /// Shared by all instances; _bgImageIndex always points into this array.
        /// </summary>
        private static string[] BackgroundImages =
            {"/Resources/Images/HomeImages/road.jpg", "/Resources/Images/HomeImages/seattle.jpg"};

        private int _bgImageIndex;
        private bool _selected = false;
        private readonly TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public bool Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                RaisePropertyChanged(nameof(Selected));
            }
        }
        
        public bool IsSelectable
        {
            get
            {
                return true;
            }

            set
            {                
            }
        }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Plain auto-property, so every change must be followed by an explicit
        /// RaisePropertyChanged, as the toggle and close members do.
        /// </summary>
        public bool IsContinueDropdownOpen { get; set; }
        public string Name { get; set; }
        public ICommand CreateNewProject { get; }

        public string BackgroundImage
        {
            get { return BackgroundImages[_bgImageIndex]; }
        } 

        public ObservableCollection<Project> MostRecentProjects
        {
            get { return _projects; }
            set
            {
                _projects = value;
                RaisePropertyChanged(nameof(MostRecentProjects));
            }
        }

        public Task Task
        {
            get { return _tcs.Task; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="projectService"></param>
        /// <param name="viewModelHelper"></param>
        public HomeViewModel(IProjectService projectService, ViewModelHelper viewModelHelper)
        {
            Name = "Start";
            // The can-execute check always returns true; the dialog result passed to the command
            // goes to OnCreateNewProject.
            CreateNewProject = new RelayCommand<MessageDialogResult>(OnCreateNewProject, p => true);

            _projectService = projectService;
            _viewModelHelper = viewModelHelper;
            
            // The upper bound of Random.Next is exclusive, so with two images the index is 0 or 1.
            _bgImageIndex = new Random().Next(0, BackgroundImages.Length);
        }

        public void Setup()
        {
            ///Get the projects, and add the most resent to the mostResentProjects list that are shown in the browse dropdown
            var recentProjects = _projectService.GetAllProjects().OrderByDescending(p => p.LastModified).Take(3);
            // Sorts by LastModified newest first and keeps three: five projects yield the three
            // newest, and none yields an empty list that disables Continue.
            MostRecentProjects = new ObservableCollection<Project>(recentProjects);
            // ContinueButtonEnabled is computed, so it is announced by hand after the list
            // changes.
            RaisePropertyChanged("ContinueButtonEnabled");
        }

        public void TearDown()
        {
        }

        /// <summary>
        /// Reads MostRecentProjects, which stays null until Setup has run.
        /// </summary>
        public bool ContinueButtonEnabled => MostRecentProjects.Count > 0;

        /// <summary>
        /// This function is triggered when a project is selected in the IsContinueDropdownOpen
        /// </summary>
        public ICommand OpenProjectFromPathCommand => new RelayCommand<string>(async (path) =>
        {
            // Opening is handed to ViewModelHelper and awaited before the dropdown flag is
            // flipped.
            await _viewModelHelper.HandleProjectOpeningAsync(path);
            ToggleContinueDropDown.Execute(this); //Close the dropdown when project is selected
        }, false);

        /// <summary>
        /// This commands is triggered when the browse button in continueDropdown is pressed
        /// </summary>
        public ICommand OpenProjectBrowser => new RelayCommand(() => 
        {
            Messenger.Default.Send(new ShowProjectViewNotification()); //Shows the project browser
            ToggleContinueDropDown.Execute(this); //Closes the project browser dropdown
        }, false);

        /// <summary>
        /// This handles the logic for toggling the dropdown (pretty straight forward)
        /// </summary>
        public ICommand ToggleContinueDropDown => new RelayCommand(() =>
        {
            // Each read of a command property builds a new RelayCommand, but the state lives in
            // IsContinueDropdownOpen, so every instance acts the same way.
            IsContinueDropdownOpen = !IsContinueDropdownOpen;
            RaisePropertyChanged(nameof(IsContinueDropdownOpen));
        }, false);

        public void CloseContinueDropDown()
        {
            // Unlike the toggle, this can only close the dropdown, and it raises a notification
            // only when the state actually changes.
            if (IsContinueDropdownOpen)
            {
             IsContinueDropdownOpen = false;
             RaisePropertyChanged(nameof(IsContinueDropdownOpen));
            }
        }

        public ICommand EasterEggChangeBackground => new RelayCommand(() =>
        {
            // Cycles forward and wraps around: with two images, index 1 becomes 2, which resets to
            // 0.
            _bgImageIndex++;
            if (_bgImageIndex >= BackgroundImages.Length)
                _bgImageIndex = 0;

            RaisePropertyChanged(nameof(BackgroundImage));
        }, false);

        #region Events

        private async void OnCreateNewProject(MessageDialogResult messageDialogResult)
        {
            // Closes the dropdown before the dialog is shown.
            CloseContinueDropDown();

            // Awaits until the dialog closes. The empty catch swallows any exception from building
            // or showing the dialog, so a failure shows no message.
            try
            {

                var customDialog = new CustomDialogManager();
                var dialog = new NewProjectDialog { DataContext = new NewProjectDialogViewModel(_projectService) };

                await customDialog.ShowDialogAsync(dialog, new MetroDialogSettings());
            }
            catch
            {

            }
        }

        #endregion
    }
}
