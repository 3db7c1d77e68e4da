/*
 * Shows alerts, action sheets, text prompts, a loading indicator and toasts, using Xamarin.Forms
 * pages for alerts and sheets and Acr.UserDialogs for the rest. The alert and choice methods
 * target the top page of the main page's navigation stack and fall back to the main page when that
 * stack is empty. Every alert, choice and prompt first hides the loading indicator.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.UserDialogs;

namespace BranoTor.Utilities
{
    internal class Popup
    {
		public static async Task ShowMessage(string title, string message, string acceptText)
        {
            Page mainPage = Application.Current.MainPage;

            // With two pages pushed, Count is 2 and index 1 selects the last one pushed.
            if (Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
            {
                int topPageIndex = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
                mainPage = Application.Current.MainPage.Navigation.NavigationStack[topPageIndex];
            }

			HideLoading();

			await mainPage.DisplayAlert(title, message, acceptText);
		}

		public static async Task ShowDisconnectedError(string message)
        {
            Page mainPage = Application.Current.MainPage;

            if (Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
            {
                int topPageIndex = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
                mainPage = Application.Current.MainPage.Navigation.NavigationStack[topPageIndex];
            }

			HideLoading();

			await mainPage.DisplayAlert("No Connection", message, "Ok");
        }

		/// <summary>
		/// Returns true when the accept button is pressed and false for cancel.
		/// </summary>
		public static async Task<bool> ShowMessage(string title, string message, string acceptText, string cancelText)
        {
            Page mainPage = Application.Current.MainPage;

            if (Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
            {
                int topPageIndex = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
                mainPage = Application.Current.MainPage.Navigation.NavigationStack[topPageIndex];
            }

			HideLoading();

			return await mainPage.DisplayAlert(title, message, acceptText, cancelText);
		}

		public static async Task<string> DisplayChoice(string message, string deleteText = "", params string[] choices)
		{
			Page mainPage = Application.Current.MainPage;

			if (Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
			{
				int topPageIndex = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
				mainPage = Application.Current.MainPage.Navigation.NavigationStack[topPageIndex];
			}

			HideLoading();

			// Because "Cancel" is the cancel text and an empty or null result is mapped to it, a
			// dismissed sheet and a tapped Cancel both return "Cancel".
			var choice = await mainPage.DisplayActionSheet(message, "Cancel", deleteText, choices);

			if(string.IsNullOrEmpty(choice))
				choice = "Cancel";
			
			return choice;
		}

		public static async Task<string> GetSingleInput(string message = "", string title = null, string okText = null, string cancelText = null)
		{
			HideLoading();
            await Task.Delay(100);
			// Only the entered text is returned; whether OK or Cancel was pressed is lost.
			return (await UserDialogs.Instance.PromptAsync(message, title, okText, cancelText, "", InputType.Default)).Value;
		}

		public static void ShowLoading(string message = null)
        {
			UserDialogs.Instance.ShowLoading(message);
        }

        public static void HideLoading()
        {
            UserDialogs.Instance.HideLoading();
        }

		public static void ShowToast(string message)
		{
			UserDialogs.Instance.Toast(message, new TimeSpan(0, 0, 3));
		}
    }
}
