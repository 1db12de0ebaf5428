/*
 * Manages measurement projects on disk. It creates them from YAML settings templates, opens them
 * after version migration with a fallback to a backup file, lists them under the default project
 * folder, deletes them, exports them through format converters, and keeps user templates in the
 * MIRA Controller folder under application data. Shared state is the IRdSettings working project,
 * which NewProject and OpenProject switch, and the template collections filled by
 * SetupProjectTemplates. SaveProjectTemplate, DeleteTemplate and GetFilePath read those
 * collections, so SetupProjectTemplates needs to run first for user templates to be found or
 * added. The default project folder is persisted in application settings, and GetAllProjects reads
 * it from there.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Converters.ProjectConverters;
using MIRAController.Exceptions;
using MIRAController.Messages;
using MIRAController.Models;
using static MIRAController.Models.Constants;
using MIRAController.Models.Enums;
using MIRAController.Models.Settings;
using MIRAController.Utils;
using MIRAController.ViewModels;
using MIRAController.ViewModels.Dialogs;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Properties = MIRAController.Properties;

namespace MIRAController.Services
{
    public class ProjectService : IProjectService
    {
        /// <summary>
        /// Matched in GetFilePath either as is or in its title-cased form "Latest settings", and
        /// mapped to latest_settings.yml in the application data folder.
        /// </summary>
        public const string LASTEST_SETTINGS_FILE_NAME = "latest_settings";

        #region Private Members

        private readonly IRdSettings _rdSettings;
        private readonly IProjectPlanRepository _projectPlanRepository;
        /// <summary>
        /// Kept equal to the persisted DefaultProjectPath by SetDefaultProjectFolder.
        /// </summary>
        private string _defaultProjectFolder;
        private readonly string _resourcesFolder;
        /// <summary>
        /// Both template collections stay null until SetupProjectTemplates builds them.
        /// </summary>
        private ObservableCollection<Project> _userProjectTemplates;
        private ObservableCollection<Project> _standardProjectTemplates;
        private readonly ICustomDialogManager _customDialogManager;

        /// <summary>
        /// Collections of converters for project
        /// </summary>
        private readonly Dictionary<ProjectConverters, IProjectConverter> _converters; 

        /// <summary>
        /// Outcome of ExportProject, chosen from the converter's counters: no failures with info
        /// text gives Success, no failures and no info gives NotConverted, some successes gives
        /// PartlyNotConverted, and none gives Problem. The last two values report caught
        /// exceptions.
        /// </summary>
        public enum ExportResults
        {
            Success,
            NotConverted,
            PartlyNotConverted,
            Problem,
            ProjectConversionException,
            Exception
        }

        public enum SaveTemplateResults
        {
            /// <summary>
            /// Returned when a template file with the requested name already exists; nothing is
            /// written in that case.
            /// </summary>
            FileAlreadyExists,
            OK
        }

        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();


        #endregion

        #region Constructor

        /// <summary>
        /// Falls back to Documents\MIRA Controller\Measurements when the stored path is blank or no
        /// longer exists, and persists that choice. The folder is then created, so later directory
        /// scans have a folder to read.
        /// </summary>
        public ProjectService(IRdSettings rdSettings, IProjectPlanRepository projectPlanRepository, ICustomDialogManager customDialogManager)
        {
            _rdSettings = rdSettings;
            _projectPlanRepository = projectPlanRepository;
            _customDialogManager = customDialogManager;

            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.DefaultProjectPath) || !Directory.Exists(Properties.Settings.Default.DefaultProjectPath))
            {
                SetDefaultProjectFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MIRA Controller\\Measurements"));
            }
            else
            {
                _defaultProjectFolder = Properties.Settings.Default.DefaultProjectPath;
            }

            // Also covers the case where saving the setting failed, because
            // SetDefaultProjectFolder assigns the field before saving.
            if (!Directory.Exists(_defaultProjectFolder))
            {
                Directory.CreateDirectory(_defaultProjectFolder);
            }

            // Templates and images are looked up in a Resources folder next to the executing
            // assembly.
            var applicationPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location);
            _resourcesFolder = Path.Combine(applicationPath, "Resources");

            // Used for debugging purposes
            _logger.Info($"Resource folder path: {_resourcesFolder} ");
            // RSlicer and RslicerWithoutPositioning use separate RSlicerConverter instances;
            // ExportProject sets them apart only through its last argument, which is false for
            // RslicerWithoutPositioning.
            _converters = new Dictionary<ProjectConverters, IProjectConverter>
            {
                {ProjectConverters.RSlicer, new RSlicerConverter()},
                {ProjectConverters.RslicerWithoutPositioning, new RSlicerConverter()},
                {ProjectConverters.GPRSlice, new GPRSliceConverter()},
                {ProjectConverters.SingleProfiles, new SingleProfilesConverter()},
                {ProjectConverters.SEGY, new SEGYConverter()}
            };
        }

        #endregion

        #region Properties

        /// <summary>
        /// The default folder path for projects
        /// </summary>
        public string DefaultProjectFolder => _defaultProjectFolder;

        /// <summary>
        /// Collection of standard project templates
        /// </summary>
        public ObservableCollection<Project> StandardProjectTemplates => _standardProjectTemplates;

        /// <summary>
        /// Collection of user stored custom project templates
        /// </summary>
        public ObservableCollection<Project> UserProjectTemplates => _userProjectTemplates;


        #endregion

        #region Public methods

        /// <summary>
        /// Deletes existing project
        /// </summary>
        /// <param name="path">Project path</param>
        /// <returns>Success or failure</returns>
        public bool DeleteProject(string path)
        {
            try
            {
                // Deletes the parent directory of path recursively, so passing a project's
                // settings file removes the whole project folder. Any failure is logged and
                // reported as false.
                Directory.Delete(Directory.GetParent(path).FullName, true);
                return true;
            }
            catch (Exception e)
            {
                _logger.Warn("Could not delete project: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Export project from project overview
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public async Task<(ExportResults, string)> ExportProject(object param)
        {
            // These locals are captured by the Task.Run lambda and filled through ref parameters,
            // so values the converter writes there can be read after the await.
            ProjectConverters converter;
            string folderPath;
            Project project;
            string strSwathConvertInfo;
            int swathsOk;
            int swathsFail;
            string strSubParts;
            try
            {
                // Convert parameters for different export scenarios
                object[] paramArray = (object[])param;
                // param must be an object array holding the converter value at index 0 and the
                // Project at index 1. Any other shape throws a cast exception, which the general
                // catch turns into ExportResults.Exception.
                converter = (ProjectConverters)paramArray[0];
                project = (Project)paramArray[1];
                // The export is written to a subfolder of the project folder; e.g. project Site in
                // C:\M\Site exported as SEGY goes to C:\M\Site\SEGY_Site.
                folderPath = Path.GetDirectoryName(project.Path);
                strSwathConvertInfo = "";
                swathsOk = 0;
                swathsFail = 0;
                strSubParts = "";

                // Conversion runs on a worker thread. An exception inside it, such as a converter
                // value missing from _converters, resurfaces at the await and reaches the catch
                // blocks below.
                await Task.Run(() =>
                {
                    var projectConverter = _converters[converter];
                    if (converter.Equals(ProjectConverters.SEGY))
                    {
                        // Only SEGY export receives this extra flag, read from the ExportViewModel
                        // resolved through SimpleIoc.
                        bool discardProfilesFromExportFilter = GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<ExportViewModel>().UseFilterSettingsForSEGYExport;
                        _converters[converter].ConvertProject(
                            folderPath,
                            Path.Combine(folderPath, converter + "_" + project.ProjectName),
                            ref strSwathConvertInfo, ref swathsOk, ref swathsFail, ref strSubParts, discardProfilesFromExportFilter, converter != ProjectConverters.RslicerWithoutPositioning);
                    }
                    else
                    {
                        _converters[converter].ConvertProject(
                        folderPath,
                        Path.Combine(folderPath, converter + "_" + project.ProjectName),
                        ref strSwathConvertInfo, ref swathsOk, ref swathsFail, ref strSubParts, converter != ProjectConverters.RslicerWithoutPositioning);
                    }
                });

                // Example: 0 failures with info text gives Success; 2 failures and 3 successes
                // give PartlyNotConverted; 2 failures and 0 successes give Problem.
                if (swathsFail == 0)
                {
                    if (strSwathConvertInfo != "")
                    {
                        var okMessage =
                            $"Project '{project.ProjectName}' successfully converted all swaths to '{UtilityMethods.GetEnumDescription(converter)}' project type.\n{strSubParts}\n{strSwathConvertInfo}";
                        _logger.Info(okMessage);
                        return (ExportResults.Success, okMessage);
                    }
                    else
                    {
                        // In this case the second tuple item is only the project name, not a full
                        // message.
                        return (ExportResults.NotConverted, project.ProjectName);
                    }
                }

                if (swathsOk > 0)
                {
                    var partMessage = $"{strSubParts}Project '{project.ProjectName}' partly (not all swaths) converted to '{UtilityMethods.GetEnumDescription(converter)}' project type.\n\n{strSwathConvertInfo}";
                    _logger.Info(partMessage);
                    return (ExportResults.PartlyNotConverted, partMessage);
                }

                var problemMessage = $"Project '{project.ProjectName}' conversion problems to '{UtilityMethods.GetEnumDescription(converter)}' project type.\n{strSwathConvertInfo}";
                _logger.Info(problemMessage);
                return (ExportResults.Problem, problemMessage);
            }
            catch (ProjectConversionException ex)
            {
                // This catch must stay above the general one; it logs the inner exception's
                // message as well.
                _logger.Error($"Project conversion failed: {ex.Message} {ex.InnerException?.Message}.");
                return (ExportResults.ProjectConversionException, ex.Message);
            }
            catch (Exception e)
            {
                _logger.Error($"Project conversion failed: {e.Message}.");
                return (ExportResults.Exception, e.Message);
            }
        }

        public void OverWriteTemplate(string path, string newTemplateName)
        {
            // Copies a project's settings into <AppData>\MIRA Controller\<name>.yml, replacing any
            // existing file. It changes neither the persisted template list nor
            // UserProjectTemplates.
            string srcPath = Path.Combine(path);
            var settings = ProjectSettings.LoadSettings(srcPath);

            var destFileName = newTemplateName + ".yml";
            var userTemplatesFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller"));
            var destPath = Path.Combine(userTemplatesFolder, destFileName);

            ProjectSettings.SaveSettings(destPath, settings);
        }

        /// <summary>
        /// Saves a custom project as a custom template
        /// </summary>
        public SaveTemplateResults SaveProjectTemplate(string path, string newTemplateName)
        {
            string srcPath = Path.Combine(path);
            var settings = ProjectSettings.LoadSettings(srcPath);

            var destFileName = newTemplateName + ".yml";
            var userTemplatesFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller"));
            var destPath = Path.Combine(userTemplatesFolder, destFileName);

            // The existing file is kept; the caller can use OverWriteTemplate to replace it
            // instead.
            if (File.Exists(destPath))
            {
                return SaveTemplateResults.FileAlreadyExists;
            }

            // Settings go through a load and save rather than a file copy.
            ProjectSettings.SaveSettings(destPath, settings);

            var imagePath = Path.Combine(_resourcesFolder, @"Images\obnevan_map.png");
            Project project = new Project { Path = destPath, ProjectName = newTemplateName, ImagePath = imagePath};

            //Save the newly created template so it is persisted the next time the application is started
            Properties.Settings.Default.UserProjectTemplates.Add(destPath);
            Properties.Settings.Default.Save();

            // Throws if SetupProjectTemplates has not run yet, because the collection is then
            // null.
            _userProjectTemplates.Add(project);
            // For ItemTemplate to refresh, the reference must be changed
            _userProjectTemplates = new ObservableCollection<Project>(_userProjectTemplates);
           
            return SaveTemplateResults.OK;
            
        }

        public void DeleteTemplate(string templatename)
        {
            try
            {
                // An unknown name leaves project null. The following dereference then throws, the
                // catch writes the exception to the console, and nothing is changed.
                Project project = _userProjectTemplates.FirstOrDefault(p => p.ProjectName == templatename);
                // The file is deleted before the list entries are removed, so a failed delete
                // keeps the template listed.
                File.Delete(project.Path);
              
                //Update persistent project template settings to keep in sync

                Properties.Settings.Default.UserProjectTemplates.Remove(project.Path);
                _userProjectTemplates.Remove(project);
                Properties.Settings.Default.Save();
                
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e);               
            }

        }

        public void NewProject(string template, string folderPath)
        {
            string filePath = "";
            try
            {
                // Order matters here. The current project's settings are saved before the working
                // directory changes; the template is copied to <folder>\<folderName>.yml; the
                // working directory is switched; and settings are loaded before the project plan
                // is created in the new folder.
                Directory.CreateDirectory(folderPath);
                _rdSettings.SaveSettings(); //Save current settings before switching project
                filePath = GetFilePath(template);              
                _logger.Info("Creating new project with settings: " + filePath);

                var folderName = Path.GetFileName(folderPath);
                SaveDefaultSettings(folderPath, folderName, filePath);
                _rdSettings.WorkingProjectDirectory = folderPath;
                // Loads from the resolved template path, not from the copy just written into the
                // project folder.
                _rdSettings.LoadSettings(filePath);

                CreateProjectPlanForProject();
                // IsNewlyCreatedProject lets listeners tell a creation apart from an open; any
                // failure above sends IsProjectSetup = false instead.
                Messenger.Default.Send(new ProjectChangedNotification { IsProjectSetup = true, ProjectPath = folderPath, IsNewlyCreatedProject = true });
            }
            catch (Exception e)
            {
                _logger.Error($@"Could not create new project with settingsfile {filePath} in folder {folderPath}: {e.Message}");
                Messenger.Default.Send(new ProjectChangedNotification { IsProjectSetup = false });
            }
        }

        /// <summary>
        /// Copies the application area from the other project folder with the latest creation
        /// time. With no folders, or no area found, UtilityLocating is used.
        /// </summary>
        private void CreateProjectPlanForProject()
        {
            var projectPlan = _projectPlanRepository.GetOrCreatePlanForCurrentProject();

            // Stored as a string in the current culture's date format.
            projectPlan.Date = DateTime.Now.ToString();

            //Apply application area from the last project
            var latestProject = this.GetAllProjects().Where(p => Path.GetDirectoryName(p.Path) != Path.GetFullPath(_rdSettings.WorkingProjectDirectory)).OrderByDescending(p => p.CreatedDateTime).FirstOrDefault();
            if (latestProject != null)
            {
                var lastProjectPlan = _projectPlanRepository.GetOrCreateProjectPlan(latestProject);
                projectPlan.ApplicationArea = lastProjectPlan.ApplicationArea;
            }

            //Check if backups contain an application area, if not choose utility locating to avoid having null
            if (string.IsNullOrEmpty(projectPlan.ApplicationArea))
            {
                // Used when no other project exists or the newest one's plan has no application
                // area.
                projectPlan.ApplicationArea = ApplicationAreaNames.UtilityLocating;
            }

            _projectPlanRepository.SaveForCurrentProject(projectPlan);
        }

        /// <summary> Get filename of the file that is to be loaded as a template for creating a new project </summary>
        private string GetFilePath(string fileName)
        {
            // Resolution order: the latest settings name in either spelling, then a user template
            // name, then Resources\Templates\<name>.yml. E.g. "Latest settings" resolves to
            // <AppData>\MIRA Controller\latest_settings.yml.
            if (fileName.Equals(LASTEST_SETTINGS_FILE_NAME) || fileName.Equals(ConvertToTitleCase(LASTEST_SETTINGS_FILE_NAME)))
            {
                return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller"), "latest_settings.yml");
            }

            // The null check allows calls before SetupProjectTemplates has built the collection.
            if (_userProjectTemplates != null && _userProjectTemplates.Select(userTemplate => userTemplate.ProjectName).Contains(fileName))
            {
                
                string filePath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller"), fileName + ".yml");
                return filePath;
            }

            return Path.Combine(_resourcesFolder, Path.Combine("Templates", fileName + ".yml"));
        }

        /// <summary>
        /// Save selected settings as new named settings
        /// </summary>
        private void SaveDefaultSettings(string folderPath, string folderName, string settingsFilePath)
        {
            var settings = ProjectSettings.LoadSettings(settingsFilePath);
            var configFilename = folderName + ".yml";
            // E.g. folder C:\M\Site gives the project settings file C:\M\Site\Site.yml, which
            // GetAllProjects later finds as the non-swath YAML file.
            var newConfigPath = Path.Combine(folderPath, configFilename);
            ProjectSettings.SaveSettings(newConfigPath, settings);

        }

        /// <summary>
        /// Open open dialog for selecting default project path
        /// </summary>
        /// <returns>True if folder changed</returns>
        public bool ChangeFolder()
        {
            // Configure open file dialog box
            VistaFolderBrowserDialog folderDialog = new VistaFolderBrowserDialog();
            folderDialog.SelectedPath = _defaultProjectFolder.Equals("")? _defaultProjectFolder : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            folderDialog.Description = "Select Project Folder";

            // Show open file dialog box
            folderDialog.SelectedPath = _defaultProjectFolder;
            // ShowDialog returns a nullable bool, so only an explicit true counts; cancelling
            // leaves the folder unchanged and returns false.
            var result = folderDialog.ShowDialog();

            if (result == true)
            {
                SetDefaultProjectFolder(folderDialog.SelectedPath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets the default path for the project
        /// </summary>
        /// <param name="folderPath">Folder path for projects</param>
        private void SetDefaultProjectFolder(string folderPath)
        {
            try
            {
                // The field is assigned before saving, so it keeps the new value even if
                // persisting throws; the error is only logged.
                _defaultProjectFolder = folderPath;
                Properties.Settings.Default.DefaultProjectPath = _defaultProjectFolder;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                _logger.Error("Could not set default project location: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Gets list of yml config files from resource folder
        /// </summary>
        /// <returns></returns>
        public static List<string> GetStandardTemplatesNames()
        {
            // Static, so it rebuilds the Resources\Templates path from the assembly location
            // instead of using _resourcesFolder.
            var templates = new List<string>();
            if (DoesLatestSettingsExist())
            {
                // The latest settings entry, when its file exists, always comes first and is
                // listed under its title-cased name.
                templates.Add(ConvertToTitleCase(LASTEST_SETTINGS_FILE_NAME));
            }
            var extension = ".yml";
            var templateFiles = Directory.GetFiles(
                Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly()?.Location), "Resources",
                    "Templates"), "*" + extension);

            foreach (string filePath in templateFiles)
            {
                // Template names are the file names without ".yml", which GetFilePath turns back
                // into paths.
                templates.Add(Path.GetFileNameWithoutExtension(filePath));
            }

            return templates;
        }

        /// <summary>
        /// Checks if latest seettings file exists
        /// </summary>
        /// <returns></returns>
        private static bool DoesLatestSettingsExist()
        {
            return File.Exists(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller"), "latest_settings.yml"));
        }

        private static string ConvertToTitleCase(string input)
        {
            TextInfo textInfo = CultureInfo.CurrentCulture.TextInfo;
            // Capitalises only the first underscore-separated word and lowercases the rest, joined
            // with spaces; "latest_settings" becomes "Latest settings".
            var words = input.Split('_');
            for (int i = 0; i < words.Length; i++)
            {
                if (i == 0)
                {
                    words[i] = textInfo.ToTitleCase(words[i]);
                }
                else
                {
                    words[i] = textInfo.ToLower(words[i]);
                }
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// Setup project templates collections
        /// </summary>
        public void SetupProjectTemplates()
        {
            List<string> standardTemplates = GetStandardTemplatesNames();
            // A copy is enumerated because missing entries are removed from the stored list inside
            // the loop.
            var defaultTemplatePaths = new List<string>(Properties.Settings.Default.UserProjectTemplates);

            _standardProjectTemplates = new ObservableCollection<Project>();
     
            foreach (string standardTemplate in standardTemplates)
            {
                // GetFilePath already returns a rooted path, so Path.Combine yields it unchanged.
                string path = Path.Combine(_resourcesFolder, GetFilePath(standardTemplate));
                var projectName = standardTemplate;
                _standardProjectTemplates.Add(new Project
                {
                    Path = path,
                    ProjectName = projectName,
                    ImagePath = Path.Combine(_resourcesFolder, "Images", "obnevan_map.png")
                });
            }


            _userProjectTemplates = new ObservableCollection<Project>();
            foreach (string templatePath in defaultTemplatePaths)
            {
                // Entries whose file has gone are dropped from the persisted list, with a settings
                // save for each removal.
                if (File.Exists(templatePath))
                {
                    string filename = templatePath.Split('\\').Last();
                    string projectName = Path.GetFileNameWithoutExtension(filename);

                    var imagePath = Path.Combine(_resourcesFolder, @"Images\obnevan_map.png");

                    _logger.Info($@"Image filepath: {imagePath}");
                    _userProjectTemplates.Add(new Project { Path = templatePath, ProjectName = projectName, ImagePath = imagePath });
                }
                else
                {
                    //template no longer exists so remove it from app templates
                    Properties.Settings.Default.UserProjectTemplates.Remove(templatePath);
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Loads all the existing projects
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<Project> GetAllProjects()
        {
            ObservableCollection<Project> projects = new ObservableCollection<Project>();

            // Reads the persisted DefaultProjectPath and scans only its immediate subfolders.
            var subFolders =
                 Directory.GetDirectories(
                     Properties.Settings.Default.DefaultProjectPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var subFolder in subFolders)
            {
                DirectoryInfo projectDirectory = new DirectoryInfo(subFolder);
                var settingsFile =
                    projectDirectory.GetFiles("*.yml").FirstOrDefault(file => !IsSwathYamlFile(file));
                if (settingsFile != null && File.Exists(settingsFile.FullName))
                {
                    projects.Add(CreateProjectFromFolderPath(projectDirectory, settingsFile.FullName));
                }
            }

            return projects;
        }

        private static bool IsSwathYamlFile(FileInfo file)
        {
            // True for names ending in an underscore and digits before .yml: Site_3.yml matches,
            // while Site.yml and Site_backup.yml do not.
            return Regex.Match(file.Name, @"^.+(_\d+)\.yml$").Success;
        }

        /// <summary>
        /// Creates a complete Project object from the folder path that includes various project info and statistics
        /// </summary>
        /// <param name="projectDirectory">Directory which contains the project files</param>
        /// <param name="settingsFilePath">Project settings filepath</param>
        /// <returns>Project object</returns>
        private Project CreateProjectFromFolderPath(DirectoryInfo projectDirectory, string settingsFilePath)
        {
            string thumbImagePath;
            // A thumb.png in the project folder is used when present; otherwise the shared default
            // map image is used.
            if (File.Exists(projectDirectory.FullName + @"\thumb.png"))
            {
                thumbImagePath = projectDirectory.FullName + @"\thumb.png";
            }
            else
            {
                thumbImagePath = Path.Combine(_resourcesFolder, @"Images\obnevan_map.png");
            }

            Project project = new Project
            {
                Path           = settingsFilePath,
                ProjectName    = settingsFilePath.Split('\\').Last().Replace(".yml", ""),
                ImagePath      = thumbImagePath,
                Size           = projectDirectory.EnumerateFiles("*", SearchOption.TopDirectoryOnly).Sum(file => file.Length),

                //Count every yml file on the topmost level. This will include the main settingsfile but we dont count that, and also make sure there isnt random yml files that was put here.
                SwathCount     = projectDirectory.GetFiles("*.yml").Where(file => IsSwathYamlFile(file)).Count(),
                CreatedDateTime = Directory.GetCreationTime(projectDirectory.FullName),
                LastModified    = File.GetLastWriteTime(settingsFilePath)
            };

            return project;
        }

        /// <summary>
        /// Converts filesize to MB, GB and so forth.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns>Long: Filesize</returns>
        public static string BytesToFileSize(long bytes)
        {
            // Uses decimal units with strict comparisons: 1,500,000 gives "1.50 MB", exactly
            // 1,000,000,000 gives "1000.00 MB", and 999 gives "1.00 KB". The decimal separator
            // follows the current culture.
            if (bytes > 1e+9)
            {
                return (bytes / 1e+9).ToString("0.00") + " GB";
            }

            if (bytes > 1e+6)
            {
                return (bytes / 1e+6).ToString("0.00") + " MB";
            }

            return (bytes / 1e+3).ToString("0.00") + " KB";
        }

        /// <summary>
        /// Opens a project based on filepath
        /// </summary>
        /// <param name="settingsFilePath">path of the projects yml file</param>
        public async Task<bool> OpenProject(string settingsFilePath)
        {
            try
            {
                // Migration rewrites the file in place before it is loaded. Only
                // ProjectMigrationException is caught here; the two handled codes stop the open
                // after showing a dialog.
                ProjectFileVersionMigrator.MigrateProjectFileIfOld(settingsFilePath);
            }
            catch (ProjectMigrationException ex)
            {
                switch (ex.ErrorCode)
                {
                    case ProjectMigrationException.MigrationErrorCode.NewerVersion:
                        await _customDialogManager.ShowAcknowledgeDialogAsync("Newer version",
                            "This project was created by a newer version of MIRA Controller. To open it please upgrade MIRA Controller to the latest version.");
                        return false;
                    case ProjectMigrationException.MigrationErrorCode.UnknownVersion:
                        await _customDialogManager.ShowAcknowledgeDialogAsync("Corrupt version",
                            "This project appears to have a corrupt version. Please contact support for help.");
                        return false;
                }
            }

            var projectSetup = false;
            var folderPath = "";

            try
            {
                folderPath = Path.GetDirectoryName(settingsFilePath);
                // The working directory is set before loading because the backup fallback builds
                // its path from WorkingProjectDirectory and WorkingProjectName.
                _rdSettings.WorkingProjectDirectory = folderPath;
                _rdSettings.IsUpdated = true;

                try
                {
                    _rdSettings.LoadSettings(settingsFilePath);
                }
                catch (Exception e)
                {
                    _logger.Warn($"LoadSettings failed for {settingsFilePath}, trying backup file. Exception: {e.Message}");

                    // The backup <name>_backup.yml is written over the main settings file and then
                    // loaded again. If this also fails, the outer catch logs the error and false
                    // is returned.
                    var backupProjectSettings =
                        ProjectSettings.LoadSettings(Path.Combine(_rdSettings.WorkingProjectDirectory??"", _rdSettings.WorkingProjectName + "_backup.yml"));
                    ProjectSettings.SaveSettings(settingsFilePath, backupProjectSettings);

                    _rdSettings.LoadSettings(settingsFilePath);
                }
                
                // Touching the settings file makes its LastModified value reflect the open.
                File.SetLastWriteTime(settingsFilePath, DateTime.Now);
                projectSetup = true;
            }
            catch (Exception e)
            {
                _logger.Error("Failed to setup project: " + e.Message);
                _logger.Error($@"Could not open project with settingsfile {settingsFilePath} in folder {folderPath}: {e.Message}");
            }
            _logger.Info("folderPath :" + folderPath + " projectSetup" + projectSetup.ToString());
            return projectSetup;
                   
        }

        #endregion

    }
}
