/*
 * Checks how SchedulingService.CreateTrigger turns ScheduleData into Task Scheduler trigger types,
 * including its defaults and clamping. A fixed start time lets the start and end boundaries be
 * compared exactly.
 */
using Microsoft.Win32.TaskScheduler;
using TalleRia.Models;
using TalleRia.Services;
using Xunit;

namespace TalleRia.Tests
{
    public class SchedulingServiceTests
    {
        private static readonly DateTime _start = new DateTime(2027, 1, 4, 9, 30, 0);

        [Fact]
        public void CreateTriggerMapsEachScheduleType()
        {
            // A null schedule yields a one-shot TimeTrigger about a minute ahead; the 50–70 second
            // window allows for time spent running the test.
            var none = Assert.IsType<TimeTrigger>(SchedulingService.CreateTrigger(null));
            Assert.InRange(none.StartBoundary, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(70));

            var once = Assert.IsType<TimeTrigger>(SchedulingService.CreateTrigger(new ScheduleData { ScheduleType = ScheduleType.Once, StartDateTime = _start }));
            Assert.Equal(_start, once.StartBoundary);

            // A DaysInterval of 0 is raised to 1.
            var daily = Assert.IsType<DailyTrigger>(SchedulingService.CreateTrigger(new ScheduleData { ScheduleType = ScheduleType.Daily, StartDateTime = _start, DaysInterval = 0 }));
            Assert.Equal(1, daily.DaysInterval);
            Assert.Equal(_start, daily.StartBoundary);

            // The weekday list becomes a combined DaysOfTheWeek flag, WeeklyInterval becomes
            // WeeksInterval, and ExpireDateTime becomes EndBoundary.
            var weekly = Assert.IsType<WeeklyTrigger>(SchedulingService.CreateTrigger(new ScheduleData
            {
                ScheduleType = ScheduleType.Weekly,
                StartDateTime = _start,
                WeeklyInterval = 2,
                SelectedWeekDays = new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Friday },
                ExpireDateTime = _start.AddMonths(1)
            }));
            Assert.Equal(DaysOfTheWeek.Monday | DaysOfTheWeek.Friday, weekly.DaysOfWeek);
            Assert.Equal(2, weekly.WeeksInterval);
            Assert.Equal(_start.AddMonths(1), weekly.EndBoundary);

            // A monthly schedule fires on the single chosen day in every month of the year.
            var monthly = Assert.IsType<MonthlyTrigger>(SchedulingService.CreateTrigger(new ScheduleData { ScheduleType = ScheduleType.Monthly, StartDateTime = _start, MonthlyDay = 15 }));
            Assert.Equal(new[] { 15 }, monthly.DaysOfMonth);
            Assert.Equal(MonthsOfTheYear.AllMonths, monthly.MonthsOfYear);

            // Day 40 exceeds any month's length, so the trigger falls back to day 1.
            var outOfRange = Assert.IsType<MonthlyTrigger>(SchedulingService.CreateTrigger(new ScheduleData { ScheduleType = ScheduleType.Monthly, StartDateTime = _start, MonthlyDay = 40 }));
            Assert.Equal(new[] { 1 }, outOfRange.DaysOfMonth);
        }
    }
}
