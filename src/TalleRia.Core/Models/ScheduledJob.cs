using System;

namespace TalleRia.Models
{
    /// <summary>
    /// One backup job as kept in the job store; the backend finds it by Id and writes its Status.
    /// </summary>
    public class ScheduledJob
    {
        public string Id { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string SourceFilePath { get; set; } = string.Empty;
        public string DestinationBucket { get; set; } = string.Empty;
        public string DestinationKey { get; set; } = string.Empty;
        public bool IsImmediateMode { get; set; }
        public DateTime ScheduledTime { get; set; }
        public ScheduleData? ScheduleData { get; set; }
    }
}
