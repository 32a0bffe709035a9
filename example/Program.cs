// The host's part: loads the module into an Autofac container beside the host's services (the
// stand-ins of stubs/), then reads commands from standard input, one a line, calls the module's
// services and prints each result as indented JSON. Logging goes to standard error.
using System;
using System.IO;
using Autofac;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.GhCard.Events;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Acquisition;
using Brimerel.Xcalibur.Service.Contracts.Auditing;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Brimerel.Xcalibur.Service.Utilities;
using Brimerel.Xcalibur.Service.Utilities.Server;
using Microsoft.Extensions.Logging;

namespace Brimerel.Xcalibur.Service.Host.Example
{
    public static class Program
    {
        /// <summary>
        /// Registers the host's services and the module, as the host does.
        /// </summary>
        public static ContainerBuilder CreateHostBuilder(HostData hostData, ILoggerFactory loggerFactory)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(loggerFactory).As<ILoggerFactory>();
            builder.RegisterType<ConsoleAuditTrailManager>().As<IAuditTrailManager>().SingleInstance();
            builder.RegisterInstance(new HostDataGhCardsInfo(hostData)).As<IGhCardsInfo>();
            builder.RegisterType<SubjectWrapper<GhCardEventArgsBase>>().As<ISubjectWrapper<GhCardEventArgsBase>>().SingleInstance();
            builder.RegisterInstance(new GlobalData { Options = hostData.Options });
            builder.RegisterType<ConsoleAcquisitionController>().As<IAcquisitionController>().SingleInstance();
            builder.RegisterType<GlobalLogger>().As<IGlobalLogger>().SingleInstance();
            builder.RegisterModule<Module.GatesheadMethod.Module>();
            return builder;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Example HOSTDATA.json (the host data file: options, gateshead configuration, cards by id)");
                return 2;
            }

            var hostData = HostData.Load(args[0]);
            using var loggerFactory = LoggerFactory.Create(logging =>
                logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
            using var container = CreateHostBuilder(hostData, loggerFactory).Build();

            var commands = new Commands(container);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Run(line);
            }

            return 0;
        }
    }
}
