/*
 * Reads the base address and log path from app settings, opens a self-hosted web service through
 * Start, and pumps Windows messages until the application exits, then disposes the host.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel.Web;
using System.Windows.Forms;
using SelfHostComponent.Class;

namespace SelfHostComponent
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (WebServiceHost host = Start(new Uri(ConfigurationManager.AppSettings["BaseAddress"]), ConfigurationManager.AppSettings["LogPath"]))
            {
                // Runs a message loop with no main form.
                Application.Run();
            }
        }

        /// <summary>
        /// Registers the log file, creates the window that the pad draws into and opens the web service.
        /// </summary>
        public static WebServiceHost Start(Uri baseAddress, string logPath)
        {
            // Registered first so the "Listening at" line below reaches the log file.
            Trace.Listeners.Add(new MyTraceListener(logPath));
            Form padWindow = new Form();
            // Reading Handle creates the window's handle without showing the form.
            WebServiceHost host = new WebServiceHost(new SelfHostService(padWindow.Handle), baseAddress);
            host.Open();
            DebugWriter.WriteLog("Listening at " + baseAddress);
            return host;
        }
    }
}
