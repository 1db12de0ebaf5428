/*
 * Project notes, date and application area, each defaulting to an empty string.
 */
namespace MIRAController.Models
{
    public class ProjectPlan
    {
        public string Notes { get; set; } = "";
        public string Date { get; set; } = "";
        public string ApplicationArea { get; set; } = "";
    }
}
