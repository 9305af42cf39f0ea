/*
 * Hosts the bridge as a Windows service. OnStart hooks a process-wide handler for unhandled
 * exceptions, then starts the Modbus server before the Dravilia client; OnStop stops them in the
 * same order. Unhandled exceptions are written to the Windows event log with their message and
 * stack trace, with a fixed text as fallback if the exception object cannot be read. Service start
 * is also logged through log4net.
 */
namespace Synolio.Dravilia.Modbus
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.ServiceProcess;

    using CommonUtilities.Misc;

    using log4net;

    using global::Dravilia.Network;

    public class MainService : ServiceBase
    {
        private IContainer components;

        /// <summary>
        /// Archivo de logging.
        /// </summary>
        private readonly ILog _log
            = LogManager.GetLogger(System.Reflection.Assembly.GetCallingAssembly(), "MainServices");

        public MainService()
        {
            this.InitializeComponent();
        }

        #region Service Methods

        protected override void OnStart(string[] args)
        {
            // The handler only writes to the event log; it does not stop the runtime from ending
            // the process after an unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += this.CurrentDomain_UnhandledException;

            ModbusServer.Instance.Start();

            DraviliaClient.Instance.Start();
            this._log.Debug("Service Started");
        }

        protected override void OnStop()
        {
            ModbusServer.Instance.Stop();

            DraviliaClient.Instance.Stop();
        }

        #endregion

        private void InitializeComponent()
        {
            this.components = new Container();
            ServiceName = "Synolio.Dravilia.Modbus";
        }

        /// <summary>
        /// The cast fails when a non-Exception object was thrown, and the catch then writes the
        /// fixed message instead.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                Diagnostics.WriteEventToWindowsLog(
                    string.Format(
                        "Current Domain Unhandled Exception - Message {0} {1} InnerStack {2} ",
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace),
                    EventLogEntryType.Error);
            }
            catch
            {
                Diagnostics.WriteEventToWindowsLog(
                    "Current Domain Unhandled Exception, no more information ",
                    EventLogEntryType.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null) this.components.Dispose();
            base.Dispose(disposing);
        }
    }
}
