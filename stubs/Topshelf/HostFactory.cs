// Stands in for the Topshelf service host (HostFactory, HostConfigurator, ServiceConfigurator<T>)
// and for the UseNLog() extension of Topshelf.NLog. It always runs the service in the console:
// start, wait for Ctrl+C or SIGTERM, stop. Installing as a service and command-line verbs are not
// supported.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Topshelf.Logging;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Builds the service from the configuration, starts it, blocks until Ctrl+C or SIGTERM,
        /// stops it and returns. Returns 0 on a clean run, 1 when configuration, start or stop failed.
        /// </summary>
        public static int Run(Action<HostConfigurator> configure)
        {
            var config = new HostConfigurator();
            configure(config);

            LogWriter log = HostLogger.Get("Topshelf.HostFactory");
            try
            {
                return config.RunConsole(log);
            }
            finally
            {
                HostLogger.Flush();
            }
        }
    }

    public sealed class HostConfigurator
    {
        IServiceRunner _service;
        Action<Exception> _onException;

        internal HostConfigurator() { }

        internal string ServiceName { get; private set; }
        internal string DisplayName { get; private set; }
        internal string Description { get; private set; }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            _service = service;
        }

        public void OnException(Action<Exception> handler) => _onException = handler;

        public void SetServiceName(string name) => ServiceName = name;

        public void SetDisplayName(string name) => DisplayName = name;

        public void SetDescription(string description) => Description = description;

        /// <summary>Does nothing: the stand-in installs nothing.</summary>
        public void StartAutomatically() { }

        internal int RunConsole(LogWriter log)
        {
            string name = ServiceName ?? DisplayName ?? "service";
            if (_service == null)
            {
                log.Error("No service configured: call Service<T>(...) in HostFactory.Run.");
                return 1;
            }

            using var stopRequested = new ManualResetEventSlim(false);
            void OnSignal(PosixSignalContext context)
            {
                // First signal: stop cleanly. A second one while stopping takes the default action.
                if (stopRequested.IsSet)
                    return;
                context.Cancel = true;
                log.Info($"{context.Signal} received, stopping {name}.");
                stopRequested.Set();
            }

            using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
            using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

            log.Info($"Starting {name}" + (Description != null ? $" ({Description})" : "") + " in the console.");
            try
            {
                _service.Start();
            }
            catch (Exception ex)
            {
                Report(log, "start", name, ex);
                return 1;
            }
            log.Info($"{name} started. Press Ctrl+C (or send SIGTERM) to stop.");

            stopRequested.Wait();

            log.Info($"Stopping {name}.");
            try
            {
                _service.Stop();
            }
            catch (Exception ex)
            {
                Report(log, "stop", name, ex);
                return 1;
            }
            log.Info($"{name} stopped.");
            return 0;
        }

        void Report(LogWriter log, string step, string name, Exception ex)
        {
            log.Error($"{name} failed to {step}: {ex}");
            if (_onException == null)
                return;
            try
            {
                _onException(ex);
            }
            catch (Exception handlerEx)
            {
                log.Error("OnException handler threw: " + handlerEx);
            }
        }
    }

    internal interface IServiceRunner
    {
        void Start();
        void Stop();
    }

    public sealed class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        Func<T> _factory;
        Action<T> _start;
        Action<T> _stop;
        T _instance;

        internal ServiceConfigurator() { }

        public void ConstructUsing(Func<T> factory) => _factory = factory;

        public void WhenStarted(Action<T> start) => _start = start;

        public void WhenStopped(Action<T> stop) => _stop = stop;

        void IServiceRunner.Start()
        {
            if (_factory == null)
                throw new InvalidOperationException($"ConstructUsing was not called for {typeof(T).FullName}.");
            _instance = _factory() ?? throw new InvalidOperationException($"ConstructUsing returned null for {typeof(T).FullName}.");
            _start?.Invoke(_instance);
        }

        void IServiceRunner.Stop()
        {
            if (_instance != null)
                _stop?.Invoke(_instance);
        }
    }

    /// <summary>Stands in for the Topshelf.NLog extension.</summary>
    public static class NLogConfiguratorExtensions
    {
        /// <summary>From now on every LogWriter (also ones handed out earlier) writes through NLog,
        /// which reads NLog.config beside the program.</summary>
        public static void UseNLog(this HostConfigurator configurator)
        {
            HostLogger.UseNLog();
        }
    }
}
