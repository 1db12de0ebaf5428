using static MIRAController.Services.MiraComLib;

namespace MIRAController.Models.MiraData
{
	/// <summary>
	/// Holds one additional-data header record together with the integer values read for it.
	/// </summary>
	public class AdditionalData
	{
		/// <summary>
		/// The header that contained the additional data.
		/// </summary>
		public CAddDataRecord CAddDataRecord { get; set; }

		/// <summary>
		/// The additional data contained in the header. Length of samples is defined in the header.
		/// </summary>
		public int[] Data { get; set; }
	}
}
