/*
 * Starts and stops the web application. At start it logs, registers the routes and starts a Quartz
 * scheduler. The scheduler runs RefreshDataJob at once and then every five minutes. When the
 * application ends, the scheduler is shut down. The logger and license settings are static, so one
 * instance of each serves the whole app domain.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Quartz;
using Quartz.Impl;
using WVDStarter.Models;

namespace WVDStarter
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>
        /// Minutes between two runs of the refresh job, which also deallocates idle hosts.
        /// </summary>
        private const int RefreshJobIntervalMinutes = 5;

        public static LogWriter Log = new LogWriter();

        public static LicenseSettings License = new LicenseSettings();

        private static IScheduler _scheduler;

        /// <summary>
        /// A missing or non-numeric config:reportToVendor reads as 0, and the value is read only
        /// once, when License is created.
        /// </summary>
        public class LicenseSettings
        {
            /// <summary>
            /// 1 sends a usage record to the vendor on each power change (config:reportToVendor).
            /// </summary>
            public int ReportToVendor = int.TryParse(ConfigurationManager.AppSettings["config:reportToVendor"], out var value) ? value : 0;
        }

        protected void Application_Start()
        {
            Log.Info("Application_Start");
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            // Quartz's API is asynchronous. GetAwaiter().GetResult() blocks, so the job is
            // scheduled before start-up returns, and a failure surfaces as the original exception
            // rather than an AggregateException.
            _scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
            _scheduler.Start().GetAwaiter().GetResult();
            // StartNow runs the first refresh immediately. RefreshDataJob disallows concurrent
            // execution, so a run longer than five minutes is not overlapped by the next one.
            _scheduler.ScheduleJob(
                JobBuilder.Create<RefreshDataJob>().Build(),
                TriggerBuilder.Create().StartNow().WithSimpleSchedule(s => s.WithIntervalInMinutes(RefreshJobIntervalMinutes).RepeatForever()).Build()
            ).GetAwaiter().GetResult();
        }

        protected void Application_End()
        {
            // The null check covers an application that ends before _scheduler was assigned, for
            // example when GetScheduler threw.
            _scheduler?.Shutdown().GetAwaiter().GetResult();
        }
    }
}
