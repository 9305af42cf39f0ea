/*
 * Picks how the process runs from the DebugForm app setting. Any value other than "true" (case
 * ignored) runs MainService under the service control manager, while "true" opens DebugForm
 * modally instead.
 */
namespace Synolio.Dravilia.Modbus
{
    using System;
    using System.Configuration;
    using System.ServiceProcess;

    internal static class Program
    {
        private static void Main()
        {
            // The setting must exist, because a missing key gives null and ToLower then throws
            // before either mode starts.
            if (ConfigurationManager.AppSettings.Get("DebugForm").ToLower() != "true")
            {
                var servicesToRun = new ServiceBase[]
                {
                    new MainService()
                };
                ServiceBase.Run(servicesToRun);
            }
            else
            {
                using (var debugForm = new DebugForm())
                {
                    debugForm.ShowDialog();
                }
            }
        }
    }
}
