// Stand-in for Plugin.LocalNotification (its older API: NotifyTime on the request, NotificationCenter): shown notifications are printed.
using System;
using Xamarin.Forms.Headless;

namespace Plugin.LocalNotification
{
	public class NotificationRequest
	{
		public int NotificationId { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public string ReturningData { get; set; }
		public DateTime? NotifyTime { get; set; }
	}

	public class NotificationCenter
	{
		public static NotificationCenter Current { get; } = new NotificationCenter();

		public bool Show(NotificationRequest request)
		{
			Driver.Print("notification", request.Title + " | " + request.Description);
			return true;
		}
	}
}
