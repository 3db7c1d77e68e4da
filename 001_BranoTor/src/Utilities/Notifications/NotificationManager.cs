/*
 * Schedules a local notification through the LocalNotification plugin and also shows the message
 * as a toast. The typed overloads look up fixed text by NotificationType and use the enum's
 * numeric value as the notification id; every path ends in the four-argument overload.
 */
using System;
using System.Collections.Generic;
using Plugin.LocalNotification;
using BranoTor.Enums;
using BranoTor.Extensions;

namespace BranoTor.Utilities.Notifications
{
    class NotificationManager
    {
        /// <summary>
        /// A NotificationType with no entry here makes the typed overloads throw
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<NotificationType, string> localNotifications = new Dictionary<NotificationType, string> {
            {NotificationType.JobTransmitted, "Job was transmitted successfully" },
            {NotificationType.TransmitFailed, "Failed to transmit job" },
            {NotificationType.JobsSynced, "Jobs were synced with server" },
            {NotificationType.SyncFailed, "Failed to sync jobs with server" }
        };

        public static void SendLocalNotification(NotificationType type)
        {
            SendLocalNotification(type, TimeSpan.Zero);
        }

        public static void SendLocalNotification(NotificationType type, TimeSpan delay)
        {
            SendLocalNotification(type.Name().StructureString(), localNotifications[type], (int)type, delay);
        }

        public static void SendLocalNotification(string title, string message)
        {
            // Untyped notifications all share id 0.
            SendLocalNotification(title, message, 0, TimeSpan.Zero);
        }

        public static void SendLocalNotification(string title, string message, int id, TimeSpan delay)
        {
            // Zero is treated as no delay chosen and becomes 5 seconds, so a zero delay is never
            // used as given.
            if (delay == TimeSpan.Zero)
            {
                delay = TimeSpan.FromSeconds(5);
            }
            var notification = new NotificationRequest
            {
                NotificationId = id,
                Title = title,
                Description = message,
                ReturningData = "Dummy data",
                NotifyTime = DateTime.Now.Add(delay)
            };
            NotificationCenter.Current.Show(notification);

            // Toast failures are ignored so the scheduled notification stands.
            try
            {
                Popup.ShowToast(message);
            }
            catch { }
        }
    }
}
