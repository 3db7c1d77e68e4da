/*
 * Reports caught exceptions: it optionally shows an alert offering an emailed report, then logs an
 * App Center Analytics event with a trimmed message, stack trace and source. A static flag drops
 * any report that arrives while another is still in progress.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;

namespace BranoTor.Utilities {
	class ValnebexErrorHandling {

		private static bool _isShowingError;

		public static void HandleError(Exception ex, bool forceShow = false) {
			ValnebexErrorHandling.HandleErrorAsync(ex, forceShow).GetAwaiter().GetResult();
		}

		public static async Task<bool> HandleErrorAsync(Exception ex, bool forceShow = false) {
			// A dropped report returns false and is neither shown nor logged.
			if (_isShowingError) {
				return false;
			}

			_isShowingError = true;


			// The single | evaluates both sides, so the stored ShowDebug flag is read even when
			// forceShow is true.
			if (Storage.Get("ShowDebug", false) | forceShow) {
				var doSend = await Popup.ShowMessage("Alert", ex.Message, "Send Report", "Ignore");
				if (doSend) {
					_ = SendSupportMessage(String.Format("Message: {0} \n\n StackTrace: {1}", ex.Message, ex.StackTrace));
				}
			}

			Analytics.TrackEvent(SubstringMessage(ex.Message, 256, true), new Dictionary<string, string> {
				{ "Stack_Trace", SubstringMessage(ex.StackTrace, 64, false) },
				{ "Source", SubstringMessage(ex.Source, 64, true) }
			});
			_isShowingError = false;
			return (true);
		}

		/// <summary>
		/// A message shorter than charCount is kept as is; otherwise this keeps the first charCount
		/// characters, or the last ones when fromLeft is false, so a 300-character message keeps
		/// its first 256 and a stack trace its final 64.
		/// </summary>
		static string SubstringMessage(string message, int charCount, bool fromLeft) {
			if (message.Length < charCount)
				return (message);
			if (fromLeft)
				return (message.Substring(0, charCount));
			return (message.Substring(message.Length - charCount, charCount));
		}

		public static async Task SendSupportMessage(string message) {
			try {
				await Email.ComposeAsync(new EmailMessage {
					Subject = "BranoTor Handled Exception",
					Body = message,
					To = new List<string> { "support@mail.example" }
				});
			}
			catch (FeatureNotSupportedException) {
				// Email is not supported on this device
			}
			catch (Exception) {
				// Some other exception occurred
			}
		}
	}
}
