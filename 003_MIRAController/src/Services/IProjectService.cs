/*
 * Manages projects and templates. It lists, creates, opens, deletes and exports projects, changes
 * the folder, and saves, overwrites and deletes user templates kept alongside the standard ones.
 */
using MIRAController.Models.Settings;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public interface IProjectService
    {
        bool ChangeFolder();
        bool DeleteProject(string path);
        void DeleteTemplate(string templatename);
        /// <summary>
        /// Takes an untyped parameter and returns a ProjectService.ExportResults value paired with
        /// a string.
        /// </summary>
        Task<(ProjectService.ExportResults, string)> ExportProject(object param);
        ObservableCollection<Project> GetAllProjects();
        void NewProject(string template, string folderPath);
        Task<bool> OpenProject(string settingsFilePath);
        void OverWriteTemplate(string path, string newTemplateName);
        ProjectService.SaveTemplateResults SaveProjectTemplate(string path, string newTemplateName);
        string DefaultProjectFolder { get; }
        ObservableCollection<Project> StandardProjectTemplates { get; }
        ObservableCollection<Project> UserProjectTemplates { get; }
        void SetupProjectTemplates();
    }
}
