/*
 * Gets or creates a project plan for the current or a given project, and saves the current
 * project's plan.
 */
using MIRAController.Models;
using MIRAController.Models.Settings;

namespace MIRAController.Services
{
    public interface IProjectPlanRepository
    {
        ProjectPlan GetOrCreatePlanForCurrentProject();
        ProjectPlan GetOrCreateProjectPlan(Project project);
        void SaveForCurrentProject(ProjectPlan projectPlan);
    }
}
