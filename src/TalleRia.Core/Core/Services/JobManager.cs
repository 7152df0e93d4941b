/*
 * Keeps the list of scheduled jobs as one indented JSON file in the user's application-data
 * folder, with no copy held in memory. LoadJobs and SaveJobs create the folder when it is missing
 * and retry the file access up to three times, 100 ms apart. GetJob and UpdateJobStatus each read
 * the whole list. The update writes the whole list back, but only when a job with a matching Id is
 * found.
 */
using TalleRia.Models;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using static System.Environment;
using System.Threading;
using System;

namespace TalleRia.Core.Services
{
    public class JobManager
    {
        private static readonly string _appDataPath = Path.Combine(GetFolderPath(SpecialFolder.ApplicationData), "TalleRia");
        private static readonly string _jobsFilePath = Path.Combine(_appDataPath, "scheduled_jobs.json");

        /// <summary>
        /// Returns an empty list when the file is missing, holds JSON null, or cannot be parsed. An
        /// IOException is retried, so three failed reads in a row also give an empty list. Any
        /// other exception, such as bad JSON, stops the loop on the first try.
        /// </summary>
        public static List<ScheduledJob> LoadJobs()
        {
            if (!Directory.Exists(_appDataPath))
            {
                Directory.CreateDirectory(_appDataPath);
            }

            if (!File.Exists(_jobsFilePath))
            {
                return new List<ScheduledJob>();
            }

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string json = File.ReadAllText(_jobsFilePath);
                    return JsonSerializer.Deserialize<List<ScheduledJob>>(json) ?? new List<ScheduledJob>();
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
                catch
                {
                    break;
                }
            }
            
            return new List<ScheduledJob>();
        }

        public static void SaveJobs(List<ScheduledJob> jobs)
        {
            if (!Directory.Exists(_appDataPath))
            {
                Directory.CreateDirectory(_appDataPath);
            }

            string json = JsonSerializer.Serialize(jobs, new JsonSerializerOptions { WriteIndented = true });
            // Up to three attempts 100 ms apart; the third IOException reaches the caller.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    File.WriteAllText(_jobsFilePath, json);
                    break;
                }
                catch (IOException) when (i < 2)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Find returns the first job whose Id equals jobId, or null when no job matches, so a
        /// later job with the same Id is never returned.
        /// </summary>
        public static ScheduledJob? GetJob(string jobId)
        {
            var jobs = LoadJobs();
            return jobs.Find(j => j.Id == jobId);
        }

        /// <summary>
        /// An unknown jobId leaves the file untouched, and nothing is written.
        /// </summary>
        public static void UpdateJobStatus(string jobId, string status)
        {
            var jobs = LoadJobs();
            var job = jobs.Find(j => j.Id == jobId);
            if (job != null)
            {
                job.Status = status;
                SaveJobs(jobs);
            }
        }
    }
}
