using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using TalleRia.Core.Services;
using TalleRia.Models;

namespace TalleRia.Services
{
    public class SchedulingService
    {
        /// <summary>
        /// Maps a job's schedule onto one Task Scheduler trigger. A null schedule yields a one-shot
        /// trigger a minute from now, with no end boundary.
        /// </summary>
        public static Trigger CreateTrigger(ScheduleData? scheduleData)
        {
            if (scheduleData == null)
            {
                return new TimeTrigger { StartBoundary = DateTime.Now.AddMinutes(1) };
            }

            Trigger? jobTrigger = null;

            switch (scheduleData.ScheduleType)
            {
                case Models.ScheduleType.Once:
                    jobTrigger = new TimeTrigger
                    {
                        StartBoundary = scheduleData.StartDateTime
                    };
                    break;

                case Models.ScheduleType.Daily:
                    // DaysInterval is clamped to at least 1, so a zero or negative interval runs
                    // every day rather than failing registration.
                    jobTrigger = new DailyTrigger(1)
                    {
                        StartBoundary = scheduleData.StartDateTime,
                        DaysInterval = (short)Math.Max(1, scheduleData.DaysInterval)
                    };
                    break;

                case Models.ScheduleType.Weekly:
                    var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Sunday, 1)
                    {
                        StartBoundary = scheduleData.StartDateTime,
                        WeeksInterval = (short)Math.Max(1, scheduleData.WeeklyInterval)
                    };

                    // Set selected days of week
                    if (scheduleData.SelectedWeekDays != null && scheduleData.SelectedWeekDays.Any())
                    {
                        // Builds a flag set from the selected days. Duplicate days OR into the
                        // same bit, and an empty or null list keeps the Sunday default from the
                        // constructor.
                        DaysOfTheWeek daysOfWeek = 0;
                        foreach (var day in scheduleData.SelectedWeekDays)
                        {
                            switch (day)
                            {
                                case DayOfWeek.Sunday:
                                    daysOfWeek |= DaysOfTheWeek.Sunday;
                                    break;
                                case DayOfWeek.Monday:
                                    daysOfWeek |= DaysOfTheWeek.Monday;
                                    break;
                                case DayOfWeek.Tuesday:
                                    daysOfWeek |= DaysOfTheWeek.Tuesday;
                                    break;
                                case DayOfWeek.Wednesday:
                                    daysOfWeek |= DaysOfTheWeek.Wednesday;
                                    break;
                                case DayOfWeek.Thursday:
                                    daysOfWeek |= DaysOfTheWeek.Thursday;
                                    break;
                                case DayOfWeek.Friday:
                                    daysOfWeek |= DaysOfTheWeek.Friday;
                                    break;
                                case DayOfWeek.Saturday:
                                    daysOfWeek |= DaysOfTheWeek.Saturday;
                                    break;
                            }
                        }
                        weeklyTrigger.DaysOfWeek = daysOfWeek;
                    }

                    jobTrigger = weeklyTrigger;
                    break;

                case Models.ScheduleType.Monthly:
                    // Create monthly trigger for all months
                    var monthlyTrigger = new MonthlyTrigger(1)
                    {
                        StartBoundary = scheduleData.StartDateTime,
                        MonthsOfYear = MonthsOfTheYear.AllMonths // January through December
                    };

                    // A MonthlyDay outside 1..31 leaves the constructor's day of month unchanged.
                    jobTrigger = monthlyTrigger;

                    // Set selected day of month (MonthlyTrigger uses DaysOfMonth, not DaysOfWeek)
                    if (scheduleData.MonthlyDay > 0 && scheduleData.MonthlyDay <= 31)
                    {
                        monthlyTrigger.DaysOfMonth = new[] { scheduleData.MonthlyDay };
                    }
                    break;

                // Unknown schedule types fall back to a single run at the start time.
                default:
                    jobTrigger = new TimeTrigger
                    {
                        StartBoundary = scheduleData.StartDateTime
                    };
                    break;
            }

            // Applied to every trigger type, so a run at or after the expiry never fires.
            if (scheduleData.ExpireDateTime.HasValue)
            {
                jobTrigger.EndBoundary = scheduleData.ExpireDateTime.Value;
            }

            return jobTrigger;
        }
        /// <summary>
        /// Prefers the backend's debug build output four folders up. If that file is absent, it
        /// returns the copy beside this executable, whether or not that file exists.
        /// </summary>
        private static string GetBackendExePath()
        {
            // Look for the backend project's build output relative to this application's folder.
            string? baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string backendPath = Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\TalleRia.Backend\bin\Debug\net10.0\TalleRia.Backend.exe"));

            // Fallback: if relative path doesn't exist, use the same folder
            if (!File.Exists(backendPath))
            {
                // Try same directory (for deployed scenarios)
                backendPath = Path.Combine(baseDir, "TalleRia.Backend.exe");
            }

            return backendPath;
        }
        /// <summary>
        /// Assumes ScheduleData is set on the job. A null value still works, because CreateTrigger
        /// falls back to a run one minute from now.
        /// </summary>
        public static void ScheduleJob(ScheduledJob job, TimeSpan? maxTime = null)
        {
            CreateJob(job, CreateTrigger(job.ScheduleData), maxTime);
        }
        /// <summary>
        /// Immediate jobs are registered without a trigger and started at once. Scheduled jobs are
        /// registered with the trigger and left for Task Scheduler to fire.
        /// </summary>
        public static void CreateJob(ScheduledJob job, Trigger? jobTrigger, TimeSpan? maxTime)
        {
            if (job.IsImmediateMode)
            {
                try
                {
                    using (var ts = new TaskService())
                    {
                        TaskDefinition td = ts.NewTask();
                        // Use RunLevel.Highest to ensure elevation and allow SMB access
                        td.RegistrationInfo.Description = "Solrevo Backup Job - " + job.Id ;
                        // Highest run level makes Task Scheduler run the backend elevated. The
                        // existing comment ties this to SMB access.
                        td.Principal.RunLevel = TaskRunLevel.Highest;

                        // Settings
                        td.Settings.DisallowStartIfOnBatteries = false;
                        td.Settings.StopIfGoingOnBatteries = false;
                        // Unlike scheduled tasks, an immediate run does not start without a
                        // network connection.
                        td.Settings.RunOnlyIfNetworkAvailable = true;
                        td.Settings.RestartCount = 3;
                        td.Settings.RestartInterval = TimeSpan.FromMinutes(5);

                        // Action: Run the backend executable with job ID
                        string backendExePath = GetBackendExePath();
                        // The backend finds its job by this id. The same id forms the task name
                        // that StopJob, ResumeJob and DeleteJob look up.
                        string arguments = $"--jobId {job.Id}";

                        var exec = new ExecAction(backendExePath, arguments);
                        td.Actions.Add(exec);

                        // Register the task and run it
                        string taskName = "Solrevo_Cloudflare_Upload_" + job.Id;
                        // CreateOrUpdate replaces any task already under this name.
                        // InteractiveToken runs it in the logged-on user's session, with no stored
                        // password.
                        ts.RootFolder.RegisterTaskDefinition(
                            taskName,
                            td,
                            TaskCreation.CreateOrUpdate,
                            null,
                            null,
                            TaskLogonType.InteractiveToken,
                            null
                        ).Run();
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }               
            }            
            else
            {
                // Any registration failure reaches the caller, which then knows no task exists.
                CreateJobTaskInTaskScheduler(job, jobTrigger, maxTime);
            }
            
        }
        private static void CreateJobTaskInTaskScheduler(ScheduledJob job, Trigger? jobTrigger, TimeSpan? maxTime)
        {
            try
            {
                using (TaskService ts = new TaskService())
                {
                    var td = ts.NewTask();
                    td.RegistrationInfo.Description = "Solrevo Backup Job - " + job.Id ;

                    string backendExePath = GetBackendExePath();
                    td.Actions.Add(new ExecAction(backendExePath, $"--jobId {job.Id}"));
                    td.Settings.Priority = ProcessPriorityClass.High;

                    // Use RunLevel.Highest to ensure elevation and allow SMB access
                    td.Principal.RunLevel = TaskRunLevel.Highest;

                    // Settings
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.RunOnlyIfNetworkAvailable = false;
                    // StartWhenAvailable runs a start missed while the machine was off as soon as
                    // it can. WakeToRun may wake a sleeping machine for it.
                    td.Settings.StartWhenAvailable = true; // run ASAP if missed
                    td.Settings.WakeToRun = true; // optional wake

                    td.Settings.RestartCount = 3;
                    td.Settings.RestartInterval = TimeSpan.FromMinutes(5);

                    // Prevent task from running longer than maxTime
                    if (maxTime != null)
                    {
                        td.Settings.ExecutionTimeLimit = maxTime.Value;
                    }

                    if (jobTrigger != null)
                    {
                        // Add trigger with start/end boundary
                        td.Triggers.Add(jobTrigger);
                    }

                    string taskName = "Solrevo_Cloudflare_Upload_" + job.Id;
                    // Registering under an existing name replaces that job's earlier task and
                    // trigger.
                    ts.RootFolder.RegisterTaskDefinition(taskName, td);                        

                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        /// <summary>
        /// Runs the backend as a normal child process of this app, bypassing Task Scheduler. The
        /// registered task's state never shows this run, so StopJob cannot stop it. A missing
        /// backend or a failed start reaches the caller.
        /// </summary>
        public static void RunJobNow(string jobId)
        {
            try
            {
                // Start the backend executable directly instead of relying on
                // Task Scheduler.
                string backendExe = GetBackendExePath();
                if (!File.Exists(backendExe))
                {
                    throw new FileNotFoundException("The backend executable was not found.", backendExe);
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = backendExe,
                    Arguments = $"--jobId {jobId}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Launch as a normal (non-elevated) process.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
        public static void StopJob(string jobId)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    string taskName = "Solrevo_Cloudflare_Upload_" + jobId;
                    var task = ts.GetTask(taskName);
                    // Only the run started by Task Scheduler is stopped. Stopping a task that is
                    // not running is skipped.
                    if (task != null && task.State == TaskState.Running)
                    {
                        task.Stop();
                    }
                }
            }
            catch
            {
                // Task not found or already stopped
            }
        }

        /// <summary>
        /// Pausing works only through the backend observing a named, machine-wide event. Reset
        /// means the event is unsignalled, which requests a pause.
        /// </summary>
        public static void PauseJob(string jobId)
        {
            try
            {
                // Update job status to "Paused"
                JobManager.UpdateJobStatus(jobId, "Paused");
                
                // Signal pause via ManualResetEvent
                string pauseEventName = $"Global\\SolrevoJob_{jobId}_PauseEvent";
                // If the event does not exist yet, it is created signalled (running) and then
                // reset at once. The event survives only while some process holds a handle to it.
                using (var pauseEvent = new System.Threading.EventWaitHandle(initialState: true, System.Threading.EventResetMode.ManualReset, pauseEventName))
                {
                    pauseEvent.Reset(); // Signal: pause requested
                }
            }
            catch
            {
                throw;
            }
        }
        
        /// <summary>
        /// Clears Paused in the job store, sets the shared event so a waiting backend continues,
        /// then starts the task if its scheduled time has passed.
        /// </summary>
        public static void ResumeJob(string jobId)
        {
            try
            {
                // Update job status to "Scheduled" if it was paused
                var job = JobManager.GetJob(jobId);
                if (job != null && job.Status == "Paused")
                {
                    JobManager.UpdateJobStatus(jobId, "Scheduled");
                }

                // Signal resume via ManualResetEvent
                string pauseEventName = $"Global\\SolrevoJob_{jobId}_PauseEvent";
                bool createdNew;
                using (var pauseEvent = new System.Threading.EventWaitHandle(initialState: true, System.Threading.EventResetMode.ManualReset, pauseEventName, out createdNew))
                {
                    pauseEvent.Set(); // Signal: resume requested
                }
                
                // If job is not running yet and scheduled time has passed, run it
                using (var ts = new TaskService())
                {
                    string taskName = "Solrevo_Cloudflare_Upload_" + jobId;
                    var task = ts.GetTask(taskName);
                    // Running is only requested when the task is idle and no backend holds the
                    // event, as one started by RunJobNow does, so a resumed run is not started twice.
                    if (task != null && task.State != TaskState.Running && createdNew)
                    {
                        // Check if scheduled time has passed
                        if (job != null && job.ScheduledTime <= DateTime.Now)
                        {
                            task.Run();
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        public static void DeleteJob(string jobId)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    string taskName = "Solrevo_Cloudflare_Upload_" + jobId;
                    // Deletion is tied to the task name, so a task whose name is built from a
                    // different id is left in place.
                    ts.RootFolder.DeleteTask(taskName, false);
                }
            }
            catch
            {
                // Task not found or already deleted
            }
        }
    }
}
