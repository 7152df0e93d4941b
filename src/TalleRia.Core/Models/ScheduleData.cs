using System;
using System.Collections.Generic;

namespace TalleRia.Models
{
    public enum ScheduleType
    {
        Once,
        Daily,
        Weekly,
        Monthly
    }

    /// <summary>
    /// How often a job runs; SchedulingService.CreateTrigger turns it into a Task Scheduler
    /// trigger.
    /// </summary>
    public class ScheduleData
    {
        public ScheduleType ScheduleType { get; set; }
        public DateTime StartDateTime { get; set; }
        public int DaysInterval { get; set; }
        public int WeeklyInterval { get; set; }
        public int MonthlyDay { get; set; }
        public List<DayOfWeek>? SelectedWeekDays { get; set; }
        public DateTime? ExpireDateTime { get; set; }
    }
}
