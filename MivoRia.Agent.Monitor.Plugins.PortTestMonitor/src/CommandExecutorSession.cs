/*
 * Keeps a single port test session that is created on demand and passes WebDriver commands to it.
 * The session comes either from BeginSession, which also initializes it with the desired
 * capabilities, or from a new-session command that arrives while none is open. EndSession and
 * Dispose release the session and clear the field, so a later command starts with a fresh one.
 */
namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    using System;
    using System.Threading;
    using MivoRia.Agent.Monitor.Domain.Entities;
    using MivoRia.Agent.Monitor.Plugins.NtpTestMonitor;
    using MivoRia.Agent.Monitor.Sdk.DataTypes;
    using MivoRia.Agent.Monitor.Sdk.Interfaces;
    using MivoRia.Agent.Monitor.Sdk.Interfaces.WebDriver.Commands;
    using MivoRia.Agent.Monitor.Sdk.Support;

    /// <summary>
    /// Wraps at most one test session per executor and forwards commands to it; every session
    /// gets the executor's cancellation token.
    /// </summary>
    internal class CommandExecutorSession
        : ICommandExecutorSession,
          IDisposable,
          ICommandExecutorSessionTemporary
    {
        private readonly CancellationToken _cancellationToken;
        private readonly MonitorContext _context;
        private MonitorTestSession _session;
        private bool _disposed;

        public CommandExecutorSession(MonitorContext context, CancellationToken cancellationToken)
        {
            _context = context;
            _cancellationToken = cancellationToken;
        }

        IWebDriverSession ICommandExecutorSessionTemporary.BeginSession(ITestMonitorCapabilities desiredCapabilities)
        {
            // A second BeginSession call returns the existing session and ignores the new
            // capabilities.
            if (_session == null)
            {
                _session = CreateMonitorTestSession();
                _session.Initialize(desiredCapabilities);
            }

            return _session;
        }

        /// <summary>
        /// Requires a current session; it is disposed and cleared, so the next command starts anew.
        /// </summary>
        public ITestResults EndSession()
        {
            var results = _session.EndSession();

            _session.Dispose();
            _session = null;

            return results;
        }

        public IWebDriverCommandResponse ExecuteCommand(IWebDriverCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // This path creates the session without the Initialize call that BeginSession makes.
            // The command receives the session through Execute.
            if (_session == null && command is INewSessionCommand)
            {
                _session = CreateMonitorTestSession();
            }

            // Status commands may run with no session, so they receive a null session.
            if (_session == null && !(command is IStatusCommand))
            {
                throw new InvalidSessionIdException(Constants.MonitorName, WebDriverSessionId.InvalidId);
            }

            return command.Execute(_session);
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing after the first one.
            if (!_disposed)
            {
                _session?.Dispose();
                _session = null;
                _disposed = true;
            }
        }

        private MonitorTestSession CreateMonitorTestSession() => new MonitorTestSession(_context, _cancellationToken);
    }
}
