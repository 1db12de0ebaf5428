/*
 * Carries two independent boolean flags: one for band-pass filtering, one for background removal.
 */
namespace MIRAController.Messages
{
	public class FilterSettingsUpdatedMessage
	{
		public bool BandPassFilter { get; set; }
		public bool BackgroundRemoval { get; set; }
	}
}
