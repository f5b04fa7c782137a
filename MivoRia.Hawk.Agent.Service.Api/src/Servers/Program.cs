/*
 * Configures log4net from the application config and builds an Autofac container for the API's
 * services, Nancy modules and error handler. It then serves them through a self-hosted Nancy host.
 * Shared state, configuration, tokens, the logger and the header assigner are single instances.
 * The error accumulator, mediators, models and modules are created per lifetime scope, so each
 * scope gets its own error list while the singletons persist.
 */
using System;
using System.Configuration;
using System.Threading;
using Autofac;
using log4net;
using log4net.Config;
using MivoRia.Hawk.Agent.Service.Api.Actors;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using MivoRia.Hawk.Agent.Service.Api.NancyModules;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Hosting.Self;

namespace MivoRia.Hawk.Agent.Service.Api.Servers
{
    /// <summary>
    /// Starts the REST API on the configured base address and serves until the process is stopped.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            // The address comes from the BaseAddress app setting, or loopback port 80 when the
            // setting is absent. An invalid value makes new Uri throw before anything starts.
            var baseAddress = new Uri(ConfigurationManager.AppSettings["BaseAddress"] ?? "http://127.0.0.1:80/api/v1/");
            using (Start(baseAddress))
            {
                LogManager.GetLogger(typeof(Program)).Info($"SnApiSvc listening on {baseAddress}");
                // The event is never set, so this wait does not return and the host is disposed
                // only if the wait ends by an exception.
                new ManualResetEvent(false).WaitOne();
            }
        }

        /// <summary>
        /// Builds the container and starts the host on the base address.
        /// </summary>
        public static NancyHost Start(Uri baseAddress)
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<TestTransactionSharedState>().SingleInstance();
            builder.RegisterType<NetworkTransactionSharedState>().SingleInstance();
            builder.RegisterType<HawkSyntheticNodeServiceConfig>().As<IHawkSyntheticNodeServiceConfig>().SingleInstance();
            builder.RegisterType<TokenService>().As<ITokenService>().SingleInstance();
            builder.RegisterType<LoggerWrapper>().As<ILoggerWrapper>().SingleInstance();
            builder.RegisterType<NancyHeaders>().As<INancyHeaders>().SingleInstance();

            // Every component resolved in one scope shares one ErrorAccumulator, so errors that a
            // mediator adds are visible to the model in the same scope.
            builder.RegisterType<ErrorAccumulator>().As<IErrorAccumulator>().InstancePerLifetimeScope();
            builder.RegisterType<TestMediator>().As<ITestMediator>().InstancePerLifetimeScope();
            builder.RegisterType<NetworkMediator>().As<INetworkMediator>().InstancePerLifetimeScope();
            builder.RegisterType<TokenModel>().As<ITokenModel>().InstancePerLifetimeScope();
            builder.RegisterType<TestsModel>().As<ITestsModel>().InstancePerLifetimeScope();
            builder.RegisterType<NetworkModel>().As<INetworkModel>().InstancePerLifetimeScope();
            // All four modules register as NancyModule, so resolving that service as a collection
            // yields every one of them.
            builder.RegisterType<TokenNancyModule>().As<NancyModule>().InstancePerLifetimeScope();
            builder.RegisterType<TestsNancyModule>().As<NancyModule>().InstancePerLifetimeScope();
            builder.RegisterType<NetworkNancyModule>().As<NancyModule>().InstancePerLifetimeScope();
            builder.RegisterType<ErrorNancyModule>().As<NancyModule>().InstancePerLifetimeScope();
            builder.RegisterType<SimpleInternalErrorHandler>().As<IStatusCodeHandler>().InstancePerLifetimeScope();

            IContainer container = builder.Build();
            // The singleton config is resolved right after the build so that it is created at
            // start-up, and a failure in its construction surfaces here rather than on the first
            // request.
            container.Resolve<IHawkSyntheticNodeServiceConfig>();
            INancyHeaders headers = container.Resolve<INancyHeaders>();
            var host = new NancyHost(container, baseAddress) { AfterRequest = headers.AssignHeaders };
            host.Start();
            return host;
        }
    }
}
