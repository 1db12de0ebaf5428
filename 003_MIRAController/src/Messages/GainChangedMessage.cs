/*
 * Carries float gain and contrast values: one pair for profile, one for top view.
 */
namespace MIRAController.Messages
{
	public class GainChangedMessage
	{
		public float ProfileGain { get; set; }
		public float ProfileContrast { get; set; }
		public float TopViewGain { get; set; }
		public float TopViewContrast { get; set; }
	}
}
