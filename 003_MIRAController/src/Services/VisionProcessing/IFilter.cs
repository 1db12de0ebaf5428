namespace MIRAController.Services.VisionProcessing
{
	/// <summary>
	/// Marks a filter applied to a profile's traces; each filter has its own Filter parameters.
	/// </summary>
	public interface IFilter
	{
	}
}
