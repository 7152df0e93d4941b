/*
 * Holds audit entries in memory, oldest first, and mirrors the whole list to audit_logs.json, a
 * path that resolves against the current directory. The constructor loads that file and treats a
 * missing or unreadable one as empty. Each logged action is appended, the list is trimmed to 1,000
 * entries, and the full list is rewritten on a pool thread. Reads get a reversed copy. Clearing
 * empties the list and deletes the file. The list object itself serves as the lock for every
 * access after construction.
 */
using TalleRia.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalleRia.Services
{
    public class AuditLogService
    {
        private readonly string _logFilePath = "audit_logs.json";
        private List<AuditLogEntry> _logs = new List<AuditLogEntry>();

        public AuditLogService()
        {
            LoadLogs();
        }

        private void LoadLogs()
        {
            try
            {
                if (File.Exists(_logFilePath))
                {
                    var json = File.ReadAllText(_logFilePath);
                    _logs = JsonSerializer.Deserialize<List<AuditLogEntry>>(json) ?? new List<AuditLogEntry>();
                }
            }
            catch
            {
                _logs = new List<AuditLogEntry>();
            }
        }

        /// <summary>
        /// Any error while serializing or writing is swallowed, so a logging failure never reaches
        /// the caller of LogActionAsync.
        /// </summary>
        private void SaveLogs()
        {
            try
            {
                lock (_logs)
                {
                    var json = JsonSerializer.Serialize(_logs, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_logFilePath, json);
                }
            }
            catch
            {
                // Gracefully handle log save failures
            }
        }

        public List<AuditLogEntry> GetLogs()
        {
            lock (_logs)
            {
                // The list is copied before it is reversed, so the newest entry comes first and
                // callers cannot change the stored list through the result.
                var logsCopy = new List<AuditLogEntry>(_logs);
                logsCopy.Reverse();
                return logsCopy;
            }
        }

        public void ClearLogs()
        {
            lock (_logs)
            {
                _logs.Clear();
            }
            // The file is deleted outside the lock, and a failed delete is ignored.
            try
            {
                if (File.Exists(_logFilePath))
                {
                    File.Delete(_logFilePath);
                }
            }
            catch { }
        }

        public async Task LogActionAsync(string action, string target, string status, string errorMessage = "")
        {
            var entry = new AuditLogEntry
            {
                Timestamp = DateTime.UtcNow,
                Action = action,
                Target = target,
                Status = status,
                ErrorMessage = errorMessage
            };

            lock (_logs)
            {
                _logs.Add(entry);
                // Removing one entry is enough because each add goes over the cap by at most one:
                // adding the 1,001st entry drops the oldest one.
                if (_logs.Count > 1000)
                {
                    _logs.RemoveAt(0);
                }
            }

            // The list is saved on a pool thread under the same lock as every change, so each
            // save writes the whole list as it stands.
            await Task.Run(() => SaveLogs());
        }
    }
}
