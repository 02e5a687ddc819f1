/*
 * Runs the connector as a Windows service, or as an ordinary process when the DeveloperMachine
 * setting equals "true" ignoring case.
 */
using System;
using System.Configuration;
using System.ServiceProcess;

namespace VesConnectorV2
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            string developerMachine = ConfigurationManager.AppSettings["DeveloperMachine"];

            if (string.Equals("true", developerMachine, StringComparison.OrdinalIgnoreCase))
            {
                new VesConnectorV2();

                // In this mode the constructor has already started listening, and the empty loop
                // keeps the process alive, so ServiceBase.Run is never reached.
                while (true) { }
            }

            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new VesConnectorV2()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
