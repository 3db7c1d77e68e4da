/*
 * Wraps the Acr.UserDialogs date and time prompts as static awaitable calls that return the chosen
 * value.
 */
using System;

using System.Threading.Tasks;


using Acr.UserDialogs;

namespace BranoTor.UIObjects
{
    class ValnebexDatePicker
    {
        public static async Task<DateTime> Show(string title, DateTime initialDate = new DateTime())
        {
            var result = await UserDialogs.Instance.DatePromptAsync(new DatePromptConfig
            {
                Title = title,
                SelectedDate = initialDate != new DateTime() ? (DateTime?)initialDate : null
            });

            return result.SelectedDate;
        }

        public static async Task<TimeSpan> ShowTimePicker(string title, TimeSpan initialTime = new TimeSpan())
        {
            var result = await UserDialogs.Instance.TimePromptAsync(new TimePromptConfig
            {
                Title = title,
                SelectedTime = initialTime != new TimeSpan() ? (TimeSpan?)initialTime : null
            });

            return result.SelectedTime;
        }
    }
}
