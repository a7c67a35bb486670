/*
 * Starts the service by passing the command-line arguments to RalvirixApplication, and offers
 * CreateHostBuilder so Entity Framework design-time tooling can get a host without running the
 * application.
 */
using System;
using System.Runtime.Versioning;
using Core.Application;
using Microsoft.Extensions.Hosting;
using Ralvirix.Core;
using Ralvirix.Service;

namespace Ralvirix
{
    static class Program
    {
        [SupportedOSPlatform("windows")]
        public static void Main(string[] args)
        {
            RalvirixApplication application = new RalvirixApplication();
            application.Run(args);           
        }
        
        /* Entity Framework Migration */
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            Console.WriteLine("Doing Entity Framework migrations stuff, not starting full application");
            // Only a bare default host is returned, with nothing from Ralvirix registered.
            return Host.CreateDefaultBuilder();
        }
    }
}
