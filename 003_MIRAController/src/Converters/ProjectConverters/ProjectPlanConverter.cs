/*
 * Writes a project plan as a plain-text file with four labelled sections into the given folder and
 * returns that file's path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MIRAController.Models;
using MIRAController.ViewModels.Utils;

namespace MIRAController.Converters.ProjectConverters
{
    public class ProjectPlanConverter
    {
        public async Task<string> ConvertToTextAnnotationAsync(string projectName, ProjectPlan projectPlan, string outputFolderPath)
        {
            StringBuilder strb = new StringBuilder();

            // A null project name is written as <unknown>, while the plan's fields are appended as
            // they are.
            strb.Append("Project:\n" + (projectName ?? "<unknown>") + "\n\n");
            strb.Append("Application area:\n" + projectPlan.ApplicationArea + "\n\n");
            strb.Append("Date:\n" + projectPlan.Date + "\n\n");
            strb.Append("Notes:\n" + projectPlan.Notes + "\n");

            //Path of the text file that will be added to the folder.
            var newTextAnnotationFilePath = $"{outputFolderPath.TrimEnd('\\')}\\projectplan.text";

            // The outcome of the write call is not inspected, so the path is returned either way.
            await FileUtils.TryCreateOrOverwriteFileAsync(newTextAnnotationFilePath, strb.ToString());
            return newTextAnnotationFilePath;
        }
    }
}
