/*
 * Carries whether a project is set up, its path, and whether it was newly created.
 */
namespace MIRAController.Messages
{
	public class ProjectChangedNotification
	{
		public bool IsProjectSetup { get; set; }
		public string ProjectPath { get; set; }
		public bool IsNewlyCreatedProject { get; set; }
	}
}
