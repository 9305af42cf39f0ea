/*
 * Starts the program either as a Windows service or as an interactive debug form, chosen by the
 * DebugForm application setting.
 */
using System;
using System.ServiceProcess;
using System.Configuration;

namespace VelleTix.Dravilia.Modbus
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the server apllication.
        /// </summary>
        static void Main()
        {
            // Any value other than "true", in any letter case, runs the service; a missing setting
            // makes Get return null and ToLower throw.
            if (ConfigurationManager.AppSettings.Get("DebugForm").ToLower() != "true")
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] 
                { 
                    new MainService()
                };
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                using (DebugForm debugForm = new DebugForm())
                {
                    debugForm.ShowDialog();
                }
            }
        }
    }
}
