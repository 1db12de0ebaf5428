/*
 * The constructor copies its five arguments unchanged into the same-named properties: sample
 * bounds, trace bounds and whether a user caused the change. All five properties stay publicly
 * settable afterwards.
 */
namespace MIRAController.Messages
{
	public class ChangeApertureMessage
	{
		public int UpperSample { get; set; }
		public int LowerSample { get; set; }
		public int FirstTrace { get; set; }
		public int LastTrace { get; set; }
		public bool UserInvoked { get; set; }

		public ChangeApertureMessage(int upperSample, int lowerSample, int firstTrace, int lastTrace, bool userInvoked)
		{
			UpperSample = upperSample;
			LowerSample = lowerSample;
			FirstTrace = firstTrace;
			LastTrace = lastTrace;
			UserInvoked = userInvoked;
		}
	}
}
