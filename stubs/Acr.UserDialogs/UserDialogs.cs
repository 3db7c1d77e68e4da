// Stand-in for Acr.UserDialogs (headless): prints loading and toasts; prompts, pickers and progress stay open until the driver answers.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Headless;

namespace Acr.UserDialogs
{
	public enum InputType { Default }

	public class PromptResult
	{
		public PromptResult(string value) { Value = value; }
		public string Value { get; }
	}

	public class DatePromptConfig
	{
		public string Title { get; set; }
		public DateTime? SelectedDate { get; set; }
	}

	public class DatePromptResult
	{
		public DatePromptResult(DateTime selectedDate) { SelectedDate = selectedDate; }
		public DateTime SelectedDate { get; }
	}

	public class TimePromptConfig
	{
		public string Title { get; set; }
		public TimeSpan? SelectedTime { get; set; }
	}

	public class TimePromptResult
	{
		public TimePromptResult(TimeSpan selectedTime) { SelectedTime = selectedTime; }
		public TimeSpan SelectedTime { get; }
	}

	public interface IProgressDialog : IDisposable
	{
		int PercentComplete { get; set; }
		bool IsShowing { get; }
		void Hide();
	}

	public interface IUserDialogs
	{
		void ShowLoading(string title = null);
		void HideLoading();
		IDisposable Toast(string title, TimeSpan? dismissTimer = null);
		Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null);
		Task<DatePromptResult> DatePromptAsync(DatePromptConfig config, CancellationToken? cancelToken = null);
		Task<TimePromptResult> TimePromptAsync(TimePromptConfig config, CancellationToken? cancelToken = null);
		IProgressDialog Progress(string title = null, Action onCancel = null);
	}

	public static class UserDialogs
	{
		public static IUserDialogs Instance { get; set; } = new HeadlessUserDialogs();
	}

	sealed class HeadlessUserDialogs : IUserDialogs
	{
		const TaskContinuationOptions Inline = TaskContinuationOptions.ExecuteSynchronously;

		public void ShowLoading(string title = null) => Driver.Print("loading", title ?? "Loading");
		/// <summary>
		/// Does nothing in this stub, whereas the library's HideLoading closes the loading
		/// indicator that ShowLoading opened.
		/// </summary>
		public void HideLoading() { }

		/// <summary>
		/// dismissTimer is ignored here, and the toast is only printed; in the library a toast
		/// closes by itself after that time.
		/// </summary>
		public IDisposable Toast(string title, TimeSpan? dismissTimer = null)
		{
			Driver.Print("toast", title);
			return new Progress(null, null, null);
		}

		/// <summary>
		/// cancelToken is ignored in this stub; in the library, cancelling the token dismisses the
		/// prompt.
		/// </summary>
		public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", InputType inputType = InputType.Default, CancellationToken? cancelToken = null)
		{
			okText ??= "Ok";
			cancelText ??= "Cancel";
			var d = new Dialog { Kind = "prompt", Title = title, Message = message, Buttons = { okText, cancelText }, Cancel = cancelText, FreeText = true };
			return Driver.Open(d).ContinueWith(t => t.Result == cancelText ? new PromptResult("") : new PromptResult(t.Result), Inline);
		}

		public Task<DatePromptResult> DatePromptAsync(DatePromptConfig config, CancellationToken? cancelToken = null)
		{
			var shown = (config.SelectedDate ?? DateTime.Today).Date;
			var d = new Dialog { Kind = "date", Title = config.Title, Message = shown.ToString("yyyy-MM-dd"), Buttons = { "Ok", "Cancel" }, Cancel = "Cancel", FreeText = true };
			d.Check = a => a == "Cancel" || a == "Ok" || DateTime.TryParseExact(a, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? null : "A date is answered as yyyy-MM-dd.";
			return Driver.Open(d).ContinueWith(t =>
				t.Result == "Cancel" ? new DatePromptResult(shown)
				: new DatePromptResult(t.Result == "Ok" ? shown : DateTime.ParseExact(t.Result, "yyyy-MM-dd", CultureInfo.InvariantCulture)), Inline);
		}

		public Task<TimePromptResult> TimePromptAsync(TimePromptConfig config, CancellationToken? cancelToken = null)
		{
			var now = DateTime.Now.TimeOfDay;
			var shown = config.SelectedTime ?? new TimeSpan(now.Hours, now.Minutes, 0);
			var d = new Dialog { Kind = "time", Title = config.Title, Message = shown.ToString(@"hh\:mm"), Buttons = { "Ok", "Cancel" }, Cancel = "Cancel", FreeText = true };
			d.Check = a => a == "Cancel" || a == "Ok" || TimeSpan.TryParseExact(a, @"hh\:mm", CultureInfo.InvariantCulture, out _) ? null : "A time is answered as HH:mm.";
			return Driver.Open(d).ContinueWith(t =>
				t.Result == "Cancel" ? new TimePromptResult(shown)
				: new TimePromptResult(t.Result == "Ok" ? shown : TimeSpan.ParseExact(t.Result, @"hh\:mm", CultureInfo.InvariantCulture)), Inline);
		}

		public IProgressDialog Progress(string title = null, Action onCancel = null)
		{
			var p = new Progress(title, onCancel, "Cancel");
			p.Show();
			return p;
		}
	}

	// A "progress" dialog; answering its cancel button hides it and calls onCancel.
	sealed class Progress : IProgressDialog
	{
		readonly Action onCancel;
		readonly string cancelText;
		Dialog dialog;
		int percent;

		public Progress(string title, Action onCancel, string cancelText) { Title = title; this.onCancel = onCancel; this.cancelText = cancelText; }

		public string Title { get; set; }
		public bool IsShowing => dialog != null;

		public int PercentComplete
		{
			get => percent;
			set { percent = Math.Clamp(value, 0, 100); if (dialog != null) dialog.Message = percent + "%"; }
		}

		public void Show()
		{
			if (dialog != null) return;
			var d = dialog = new Dialog { Kind = "progress", Title = Title, Message = percent + "%", Cancel = cancelText };
			if (cancelText != null) d.Buttons.Add(cancelText);
			Driver.Open(d).ContinueWith(_ => { if (dialog == d) dialog = null; onCancel?.Invoke(); }, TaskContinuationOptions.ExecuteSynchronously);
		}

		public void Hide()
		{
			if (dialog == null) return;
			Driver.Close(dialog);
			dialog = null;
		}

		public void Dispose() => Hide();
	}
}
