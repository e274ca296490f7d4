using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

namespace Quasavia.Telvino.TelvinoMonitor
{
    /// <summary>
    /// Windows service that owns one WorkerHost. ServiceRunning tells the host whether a crashed
    /// worker should be restarted.
    /// </summary>
    public class TelvinoMonitorService : ServiceBase
    {
        public WorkerHost Host;

        public bool IsSimulated;
        public bool ServiceRunning;

        public TelvinoMonitorService()
        {
            // Hooked before anything else, so exceptions raised during construction are logged
            // too.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            InitializeComponent();

            Host = new WorkerHost(this);
        }
        
        public void SimulateStart()
        {
            IsSimulated = true;
            OnStart(new string[0]);
        }

        public void SimulateStop()
        {
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            if (!IsSimulated)
            {
                // Only valid when running under the service control manager, so it is skipped in
                // debug mode. This asks for 90 seconds more to start; Mono's service host lacks it.
                try { RequestAdditionalTime(90000); } catch (NotImplementedException) { }
            }

            ServiceRunning = true;

            // Yield this until everything is completely up
            ThreadPool.QueueUserWorkItem(Host.Start, true);

            Trace.TraceInformation("TelvinoMonitorService.OnStart service " + ServiceName + " started.");
        }

        protected override void OnStop()
        {
            ServiceRunning = false;
            // ServiceRunning is cleared first so a worker exiting during the kill is not
            // restarted.
            Host.Stop();

            Trace.TraceInformation("TelvinoMonitorService.OnStop service " + ServiceName + " stopped.");
        }

        protected void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                TelvinoMonitorHelper.LogError("TelvinoMonitorService.UnhandledExceptionHandler Exception", ex);
            }

            if (e.IsTerminating)
            {
                // A terminating exception clears ServiceRunning so the host does not restart the
                // worker during teardown.
                ServiceRunning = false;
            }
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.CanPauseAndContinue = true;
            this.ServiceName = "TelvinoMonitor";
        }

        #endregion
    }
}
