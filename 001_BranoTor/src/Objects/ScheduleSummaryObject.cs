using System;

namespace BranoTor.Objects
{
	// One day of a personnel schedule sheet: the day, the hours worked and the day's start.
	public class ScheduleSummaryObject
	{
		public string Date { get; set; }
		public string Time { get; set; }
		public DateTime StartDate { get; set; }

		public ScheduleSummaryObject(string date, string time, DateTime startDate)
		{
			Date = date;
			Time = time;
			StartDate = startDate;
		}
	}
}
