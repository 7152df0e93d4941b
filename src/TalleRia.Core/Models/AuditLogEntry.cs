/*
 * Holds one audit record: what was done, to what, its outcome and any error text, stamped with a
 * DateTime.
 */
using System;

namespace TalleRia.Models
{
    public class AuditLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Action { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// ToLocalTime treats a Kind of Unspecified as UTC; the format gives an abbreviated month,
        /// two-digit day, year and a 12-hour time with AM or PM.
        /// </summary>
        public string DisplayTimestamp => Timestamp.ToLocalTime().ToString("MMM dd, yyyy h:mm tt");
    }
}
