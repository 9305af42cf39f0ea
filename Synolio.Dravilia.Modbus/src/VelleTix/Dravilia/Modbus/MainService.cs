/*
 * Runs the program as a Windows service. On start it registers a handler that writes unhandled
 * exceptions to the event log, then starts the Modbus server before the Dravilia client whose
 * threads write into it. On stop it stops both in the same order.
 */
using System.ServiceProcess;
using System.ComponentModel;
using CommonUtilities.Misc;
using System;
using System.Diagnostics;
using System.Reflection;

namespace VelleTix.Dravilia.Modbus
{
    public class MainService : ServiceBase
    {
        /// <summary>
        /// Logger named "MainServices", used here only to record that the service started.
        /// </summary>
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(Assembly.GetCallingAssembly(), "MainServices");

        public MainService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            ModbusServer.Instance.Start();
            DraviliaClient.Instance.Start();
            _log.Debug("Service Started");
        }
        protected override void OnStop()
        {
            ModbusServer.Instance.Stop();
            DraviliaClient.Instance.Stop();
        }

        /// <summary>
        /// The cast fails when the thrown object is not an Exception; the catch then writes a
        /// generic entry instead.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender
            , UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception ex = (Exception)e.ExceptionObject;
                Diagnostics.WriteEventToWindowsLog(
                    String.Format("Current Domain Unhandled Exception - Message {0} {1} InnerStack {2} ",
                    ex.Message, Environment.NewLine, ex.StackTrace)
                    , EventLogEntryType.Error);
            }
            catch
            {
                Diagnostics.WriteEventToWindowsLog(
                    "Current Domain Unhandled Exception, no more information "
                    , EventLogEntryType.Error);
            }
        }
        #region Component Designer generated code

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
        /// Sets the name under which the service base runs this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "VelleTix.Dravilia.Modbus";
        }
        #endregion         
    }
}
