/*
 * Builds a ProjectService that works inside a fresh temporary folder instead of the user's real
 * folders. The constructor points XDG_CONFIG_HOME and the DefaultProjectPath user setting into
 * that folder, writes a standard template beside the program's assembly and registers on the
 * default messenger for ProjectChangedNotification. Dispose undoes each of these steps, restoring
 * the saved variable and setting and deleting the template and the temporary folder. The messenger
 * and the user settings are process-wide, so that restore matters for every test that runs
 * afterwards. OpenedProject holds just the working folder and the loaded settings the service
 * needs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using GalaSoft.MvvmLight.Messaging;
using MIRAController.Messages;
using MIRAController.Models;
using MIRAController.Models.MiraData;
using MIRAController.Models.Settings;
using MIRAController.Models.Triggers;
using MIRAController.Services;
using MIRAController.Tests.Files;

namespace MIRAController.Tests.Core
{
    /// <summary>
    /// A ProjectService on this machine's user folders moved into a temporary folder: the project
    /// folder (user setting DefaultProjectPath) and the application data folder (templates and
    /// latest settings, XDG_CONFIG_HOME under Mono). A standard template is placed in
    /// Resources\Templates beside the program. Project changes sent on the messenger are kept.
    /// </summary>
    internal sealed class ProjectPlace : IDisposable
    {
        /// <summary>
        /// A new GUID per instance means two tests never share a project or config folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "projects-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The value is read before the constructor changes it, so Dispose can put it back,
        /// including null if it was unset.
        /// </summary>
        private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly object _defaultProjectPath;
        private readonly string _templatesFolder;
        private readonly bool _templatesFolderCreated;

        public ProjectPlace()
        {
            Projects = Path.Combine(_root, "Measurements");
            Directory.CreateDirectory(Projects);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            // ApplicationData is resolved only after XDG_CONFIG_HOME is changed, so wherever that
            // variable is honoured the folder lies under _root.
            AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MIRA Controller");
            // created when the program starts
            Directory.CreateDirectory(AppData);
            // The real value is kept so Dispose can write it back and save it.
            _defaultProjectPath = UserSettings["DefaultProjectPath"];
            UserSettings["DefaultProjectPath"] = Projects;

            // Templates are looked up beside the ProjectService assembly, so the template is
            // written there. The folder is deleted later only if this instance created it.
            _templatesFolder = Path.Combine(Path.GetDirectoryName(typeof(ProjectService).Assembly.Location), "Resources", "Templates");
            _templatesFolderCreated = !Directory.Exists(_templatesFolder);
            Directory.CreateDirectory(_templatesFolder);
            // A GUID name cannot clash with shipped templates or with another test's template. Its
            // 384 samples let tests recognise projects made from it.
            StandardTemplate = "Template " + Guid.NewGuid().ToString("N");
            WriteSettings(Path.Combine(_templatesFolder, StandardTemplate + ".yml"), 384);

            // Every ProjectChangedNotification sent while this instance is registered is added to
            // Changes in order, which is why tests can read Single() or Last().
            Messenger.Default.Register<ProjectChangedNotification>(this, Changes.Add);
            // There is one OpenedProject, shared by the service and the plan repository, so
            // projects the service opens are visible through Settings.
            Settings = new OpenedProject();
            // (no dialog manager: its dialogs are WPF controls)
            Service = new ProjectService(Settings, new ProjectPlanRepository(Settings), null);
        }

        /// <summary>
        /// Reached by reflection through the static Default property of the program's settings
        /// class.
        /// </summary>
        public static ApplicationSettingsBase UserSettings => (ApplicationSettingsBase)typeof(ProjectService).Assembly
            .GetType("MIRAController.Properties.Settings").GetProperty("Default").GetValue(null);

        public string Projects { get; }
        public string AppData { get; }
        public string StandardTemplate { get; }
        public OpenedProject Settings { get; }
        public ProjectService Service { get; }
        public List<ProjectChangedNotification> Changes { get; } = new List<ProjectChangedNotification>();

        /// <summary>Project settings as a template or project file holds them.</summary>
        public static void WriteSettings(string path, int samples, int version = 2)
        {
            // Writes one transmitter, one receiver and a single selected channel pairing them.
            // Tests vary only the sample count and, when checking migration, the file version,
            // which defaults to 2.
            SwathFolder.WriteYaml(path, new Dictionary<string, object>
            {
                { "PROJECT FILE VERSION", version }, { "SAMPLES", samples }, { "SAMPLING FREQUENCY", 6400 },
                { "SELECTED CHANNELS", new[] { "T1:R1" } },
                { "TRANSMITTERS", new[] { new Dictionary<string, object> { { "ID", 1 }, { "X-POS", 0f }, { "Y-POS", 0f } } } },
                { "RECIVERS", new[] { new Dictionary<string, object> { { "ID", 1 }, { "X-POS", 0.1f }, { "Y-POS", 0.4f } } } }
            });
        }

        public void Dispose()
        {
            // Unregistering first means no notification reaches this object while the rest is torn
            // down.
            Messenger.Default.Unregister(this);
            // Only the template file this instance wrote is removed. The folder follows only when
            // it did not exist before, so any templates shipped beside the program stay.
            File.Delete(Path.Combine(_templatesFolder, StandardTemplate + ".yml"));
            if (_templatesFolderCreated) Directory.Delete(_templatesFolder);
            // Restoring and saving keeps the temporary path out of the user's stored settings once
            // its folder is deleted.
            UserSettings["DefaultProjectPath"] = _defaultProjectPath;
            UserSettings.Save();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            // Deletes recursively, which also removes projects, templates and settings written
            // under the temporary config folder.
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// The open project as RdSettings keeps it (RdSettings itself needs WPF): the working folder
    /// and the settings loaded from a project file.
    /// </summary>
    internal sealed class OpenedProject : IRdSettings
    {
        public string Version { get; set; } = "test";
        public string WorkingProjectDirectory { get; set; }
        /// <summary>
        /// The name is always the last segment of the working folder, and the setter ignores
        /// assignments, so the name cannot drift away from the folder.
        /// </summary>
        public string WorkingProjectName { get => Path.GetFileName(WorkingProjectDirectory); set { } }
        public SortedList<int, Swath> Swaths { get; set; }
        public Swath CurrentSwath { get; set; }
        public IList<TriggerType> Triggers { get; set; }
        public IList<RdWheel> RdWheels { get; set; }
        public IList<VirtualChannel> VirtualChannels { get; set; }
        public IList<ReceiverUnit> RxModules { get; set; }
        public HashSet<int> TopViewChannels { get; set; }
        public int DisplayWidth { get; set; }
        public int DisplayHeight { get; set; }
        public ProjectSettings ProjectSettings { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsSetup { get; set; }
        public IList<Tuple<string, int, string>> Projections { get; set; }
        /// <summary>
        /// Set to the maximum date, so it never expires.
        /// </summary>
        public DateTime EndOfLife { get; } = DateTime.MaxValue;

        /// <summary>
        /// For a working folder ending in Site A, this saves to Site A/Site A.yml. With no folder
        /// set, both parts are empty and the path is just .yml.
        /// </summary>
        public void SaveSettings() => SaveSettings(Path.Combine(WorkingProjectDirectory ?? "", WorkingProjectName + ".yml"));

        public void SaveSettings(string path)
        {
            // Nothing is written until settings have been loaded.
            if (ProjectSettings != null) ProjectSettings.SaveSettings(path, ProjectSettings);
        }

        public void LoadSettings(string path)
        {
            // IsSetup is set only after the load returns, so a load that throws leaves it as it
            // was.
            ProjectSettings = ProjectSettings.LoadSettings(path);
            IsSetup = true;
        }

        /// <summary>
        /// Adding and deleting swaths are not supported here; either call throws
        /// NotSupportedException.
        /// </summary>
        public bool AddSwath() => throw new NotSupportedException();

        public bool DeleteSwath(int swathId) => throw new NotSupportedException();
    }
}
