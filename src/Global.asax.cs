/*
 * Starts the web application, loads settings and an access token from the database, and runs a
 * RanComConnector on a background thread until the application ends. Application_Start does the
 * MVC registration, then BrimeroInit fills the Settings singleton and starts the worker. The
 * worker starts the connector once and then loops, waiting on syncLock between passes.
 * Application_End calls DaldarenComStop, which sets the shared stopping flag, pulses syncLock and
 * joins the worker so it can stop the connector.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using Brimero.Models.Backend;

namespace Brimero
{
    public class MvcApplication : HttpApplication
    {
        // Static: ASP.NET runs Application_End on another HttpApplication instance than the one
        // that ran Application_Start.
        private static RanComConnector connector;
        /// <summary>
        /// Set to the start time in BrimeroInit, then read and advanced only by the worker thread.
        /// </summary>
        private static DateTime nextRunTime;
        private static readonly object syncLock = new object();
        /// <summary>
        /// Volatile so the worker loop sees the write from DaldarenComStop without taking syncLock.
        /// </summary>
        private static volatile bool stopping = false;
        private static Thread mainThread;

        /// <summary>
        /// Any exception here is only logged and the application keeps running; if it happens
        /// before the worker starts, mainThread stays null and shutdown skips the join.
        /// </summary>
        protected void Application_Start()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                Output.WriteLineAlways(string.Format("{0}: Brimero Init", DateTime.Now));
                AreaRegistration.RegisterAllAreas();
                FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);
                RouteConfig.RegisterRoutes(RouteTable.Routes);
                BundleConfig.RegisterBundles(BundleTable.Bundles);
                BrimeroInit();
            }
            catch (Exception ex)
            {
                Output.WriteLine("Application_Start\n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        protected void Application_End()
        {
            DaldarenComStop();
        }

        /// <summary>
        /// Settings is filled from the database before the token is read and before the worker
        /// starts, so a failing database call ends this method and no thread is started.
        /// </summary>
        private void BrimeroInit()
        {
            var settings = Settings.GetInstance();
            Output.saveToLog(settings.saveToLog);

            var dbController = DBController.GetInstance(settings);
            settings.SetFromDbData(dbController.GetSettings(), dbController.GetControlLines(), dbController.GetControlRedirectLinesFromDB());
            settings.SetRecordModel(dbController.GetRecordSettings());
            settings.SetRecordLines(dbController.GetRecordLinesFromDB());
            // Recording is switched on, and the connection checked, only when the loaded settings
            // ask for it.
            if (settings.IsNeedRecord())
            {
                settings.SetRecordWork(true);
                dbController.CheckConnection();
            }
            GetAccessToken(settings, dbController);

            nextRunTime = DateTime.Now;
            mainThread = new Thread(new ThreadStart(ThreadRanComConnector));
            mainThread.Start();
        }

        private void DaldarenComStop()
        {
            Output.WriteLineAlways(string.Format("{0}: Brimero stop", DateTime.Now));
            stopping = true;
            // Pulse must be called while holding syncLock; it wakes the worker from its Wait so it
            // rechecks stopping at once.
            lock (syncLock)
            {
                Monitor.Pulse(syncLock);
            }
            // Ожидаем завершения основного потока (до 1 минуты)
            if (mainThread != null)
            {
                // If the worker is still running after that minute, shutdown goes on without it.
                mainThread.Join(new TimeSpan(0, 1, 0));
            }
            Output.WriteLineAlways(string.Format("{0}: Brimero Stop", DateTime.Now));
        }

        private void ThreadRanComConnector()
        {
            try
            {
                connector = new RanComConnector();
                // Запускаем единожды
                connector.Start();

                // Runs until stopping is set; each pass waits up to 2 seconds, or less when
                // DaldarenComStop pulses syncLock, so shutdown is seen at once.
                while (!stopping)
                {
                    // Advances at most one minute per pass, e.g. a start at 10:00:00 becomes
                    // 10:01:00 on the first pass, and the next step comes on the first pass at or
                    // after 10:01:00.
                    if (DateTime.Now >= nextRunTime)
                    {
                        nextRunTime = nextRunTime.AddMinutes(1);
                    }
                    lock (syncLock)
                    {
                        Monitor.Wait(syncLock, 2000);
                    }
                }
                // Reached only once stopping is set; an exception from Start, the loop or Stop is
                // logged and ends the thread.
                connector.Stop();
                Output.WriteLine(string.Format("{0}: ThreadRanComConnector остановлен", DateTime.Now));
            }
            catch (Exception ex)
            {
                Output.WriteLine("ThreadRanComConnector stop\n" + ex.Message + "\n" + ex.StackTrace);
            }
        }

        private void GetAccessToken(Settings settings, DBController dbController)
        {
            try
            {
                var accessTokenFromDB = dbController.GetAccessTokenFromDB();
                // Если токен не пустой, то берём.
                if (accessTokenFromDB.ContainsKey("accessTokenInfo") && accessTokenFromDB["accessTokenInfo"].Length > 0)
                {
                    var dict = new Dictionary<string, string>
                    {
                        { "accessTokenInfo", accessTokenFromDB["accessTokenInfo"] },
                        { "accessTokenExpireDate", accessTokenFromDB["accessTokenExpireDate"] },
                        { "refreshTokenInfo", accessTokenFromDB["refreshTokenInfo"] },
                        { "refreshTokenExpireDate", accessTokenFromDB["refreshTokenExpireDate"] }
                    };
                    settings.SetAccessTokenInfo(dict);
                    Utils.GetAccessTokenInfo(settings);
                }
            }
            catch (Exception ex)
            {
                Output.WriteLine(ex.Message + "\n" + ex.StackTrace);
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            Output.WriteLine("CurrentDomain_UnhandledException\n" + e.Message + "\n" + e.StackTrace);
        }
    }
}
