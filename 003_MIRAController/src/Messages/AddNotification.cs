/*
 * Carries a single Notification as a message payload.
 */
using MIRAController.Models;

namespace MIRAController.Messages
{
	public class AddNotification
	{
		public Notification Notification { get; set; }
	}
}
