// Stand-in for the BranoTor back-end server: the schedule items (time cards) SAVE SCHEDULE stores, one entry per person.
using BranoTor.Lists;

namespace BranoTor.ServerStandIn
{
	public partial class State
	{
		ScheduleItemList schedule;
		public ScheduleItemList Schedule => schedule ??= Load("schedule.xml", new ScheduleItemList());
	}
}
