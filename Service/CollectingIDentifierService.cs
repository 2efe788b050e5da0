/*
 * Runs as a Windows service whose start returns at once and defers the real work. OnStart only
 * arms a 5000 ms timer. When that timer fires, it stops itself and builds a Core, which brings up
 * the device, TCP and pipe parts. OnStop stops the same timer and, if a Core exists, lets it log
 * the stop before the service writes its own event-log entry.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using CollectingIDentifier;

namespace Service
{
    public class CollectingIDentifierService : ServiceBase
    {
        private Timer _Timer;

        private Service.Core _Core;

        private System.ComponentModel.IContainer components = null;

        public CollectingIDentifierService()
        {
            InitializeComponent();
        }

        #region Overrides
        protected override void OnStart(string[] args)
        {
            int delay = 5000;
            Service.EventLogger.Write(string.Format("Collecting IDentifier Service starting in {0} ms...", delay), EventLogEntryType.Information);
            _Timer = new Timer(delay);
            _Timer.Elapsed += _Timer_Elapsed;
            _Timer.Start(); 
        }

        protected override void OnStop()
        {
            // _Core is only assigned once the startup timer fires, so a stop within the first 5000
            // ms stops that timer and finds _Core still null.
            _Timer.Stop();
            if (this._Core != null) this._Core.LogServiceStopping();
            Service.EventLogger.Write("Collecting IDentifier Service stopped.", EventLogEntryType.Information);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Event Handlers
        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping first makes this a one-shot. System.Timers.Timer repeats by default, so
            // without this a new Core would be built every 5000 ms.
            _Timer.Stop();
            Service.EventLogger.Write("Collecting IDentifier Service started.", EventLogEntryType.Information);
            // Core does all its setup in its constructor, on this timer's thread rather than the
            // service control thread.
            this._Core = new Core();
        }

        #endregion

        private void InitializeComponent()
        {
            this.AutoLog = false;
            this.ServiceName = "Collecting IDentifier Service";
        }
    }
}
