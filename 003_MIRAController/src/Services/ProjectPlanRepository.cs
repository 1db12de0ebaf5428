/*
 * Loads and saves a project's plan as projectplan.json inside a project folder through
 * ObjectFileStorage. Lookups either use the working project directory from IRdSettings or the
 * folder that holds a given project's settings file. When storage yields null, a new ProjectPlan
 * is returned instead, so callers never receive null. Saving for the current project first runs a
 * text annotation conversion to completion and only then writes the JSON.
 */
using MIRAController.Converters.ProjectConverters;
using MIRAController.Models;
using MIRAController.Models.Settings;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;

namespace MIRAController.Services
{
    public class ProjectPlanRepository : IProjectPlanRepository
    {
        /// <summary>
        /// The leading backslash lets the name be appended straight to a directory path by string
        /// concatenation.
        /// </summary>
        private const string ProjectPlanFileName = "\\projectplan.json";
        private readonly IRdSettings _rdSettings;
        private readonly ObjectFileStorage _storage;

        public ProjectPlanRepository(IRdSettings rdSettings)
        {
            _rdSettings = rdSettings;
            _storage = new ObjectFileStorage();
        }

        public ProjectPlan GetOrCreatePlanForCurrentProject()
        {
            var filePath = _rdSettings.WorkingProjectDirectory + ProjectPlanFileName;
            var projectPlan = _storage.Load<ProjectPlan>(filePath);

            // A null result from storage (such as no plan file yet) becomes an empty plan that is
            // not written to disk until a save.
            if (projectPlan == null)
            {
                projectPlan = new ProjectPlan();
            }

            return projectPlan;
        }

        public ProjectPlan GetOrCreateProjectPlan(Project project)
        {
            // The plan lives next to the project's settings file, e.g. C:\M\Site\Site.yml gives
            // C:\M\Site\projectplan.json.
            string folderPath = $@"{Path.GetDirectoryName(project.Path)}";
            var filePath = folderPath + ProjectPlanFileName;
            var projectPlan = _storage.Load<ProjectPlan>(filePath);

            if (projectPlan == null)
            {
                projectPlan = new ProjectPlan();
            }

            return projectPlan;
        }

        public void SaveForCurrentProject(ProjectPlan projectPlan)
        {
            var filePath = _rdSettings.WorkingProjectDirectory + ProjectPlanFileName;
            var projectPlanConverter = new ProjectPlanConverter();
            // Blocks until the annotation conversion finishes. An exception from it is rethrown
            // here, and the plan is then not saved.
            Task.Run(() => projectPlanConverter.ConvertToTextAnnotationAsync(_rdSettings.WorkingProjectName, projectPlan, _rdSettings.WorkingProjectDirectory)).GetAwaiter().GetResult();

            _storage.Save(filePath, projectPlan);
        }
    }
}
