/*
 * Runs host commands against at most one MonitorTestSession held in _session, and creates that
 * session on demand. A session can start in two ways. BeginSession creates one and initializes it
 * with the desired capabilities. ExecuteCommand creates one, without initializing it, when the
 * first command is a new-session command. EndSession collects the session's results, then disposes
 * of the session and clears it, so a later command or BeginSession starts a fresh one. Dispose
 * also releases any session still open.
 */
using MivoRia.Agent.Monitor.Domain.Entities;
using MivoRia.Agent.Monitor.Sdk.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using MivoRia.Agent.Monitor.Sdk.Interfaces.WebDriver.Commands;
using MivoRia.Agent.Monitor.Sdk.Support;
using System;
using System.Threading;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class CommandExecutorSession
        : ICommandExecutorSession,
            IDisposable,
            ICommandExecutorSessionTemporary
    {
        public CommandExecutorSession(MonitorContext context, CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            _context = context;
        }



        #region ICommandExecutorSessionTemporary


        /// <summary>
        /// Does nothing if a session already exists: it returns that session and ignores the new
        /// capabilities.
        /// </summary>
        IWebDriverSession ICommandExecutorSessionTemporary.BeginSession(
            ITestMonitorCapabilities desiredCapabilities)
        {
            if (_session == null)
            {
                _session = CreateMonitorTestSession();
                _session.Initialize(desiredCapabilities);
            }

            return _session;
        }


        public ITestResults EndSession()
        {
            // Takes the results before disposing, because disposing ends the session's life.
            TestResults results = _session.EndSession();

            _session.Dispose();
            // Clearing the field lets the next new-session command or BeginSession call create a
            // fresh session.
            _session = null;

            return results;
        }


        public IWebDriverCommandResponse ExecuteCommand(IWebDriverCommand command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // A missing session is created only when the command is a new-session command. Any
            // other command leaves _session null.
            if (_session == null)
            {
                _session = BeginSessionOnNewSessionCommand(command);
            }

            // With no session, only status commands get through, and they run with a null session.
            // Every other command fails with the invalid-id error.
            if ((_session == null) && !(command is IStatusCommand))
            {
                throw new InvalidSessionIdException(
                    "Mivoria Network Time Protocol (NTP) Text Monitor",
                    WebDriverSessionId.InvalidId);
            }

            return command.Execute(_session);
        }


        #endregion



        #region IDisposable 


        protected virtual void Dispose(bool disposing)
        {
            // Guards against a second call, so repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                // On the finalizer path (disposing false) the owned session is left alone, because
                // managed objects may already have been finalized.
                if (disposing)
                {
                    if (_session != null)
                    {
                        _session.Dispose();
                        _session = null;
                    }
                }

                disposedValue = true;
            }
        }

        ~CommandExecutorSession()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }


        #endregion



        #region Private 


        private MonitorTestSession CreateMonitorTestSession()
        {
            return new MonitorTestSession(_context);
        }


        private MonitorTestSession BeginSessionOnNewSessionCommand(IWebDriverCommand command)
        {
            MonitorTestSession startedSession;

            if (command is INewSessionCommand)
            {
                startedSession = CreateMonitorTestSession();
            }
            else
            {
                startedSession = null;
            }

            return startedSession;
        }


        private CancellationToken _cancellationToken;

        private MonitorContext _context;

        private MonitorTestSession _session;

        private bool disposedValue;

        #endregion
    }
}
