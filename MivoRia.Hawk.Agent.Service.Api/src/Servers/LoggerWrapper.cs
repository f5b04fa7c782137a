/*
 * Adapts log4net to ILoggerWrapper, with a Func<string> overload and an ErrorEntry overload for
 * each level from Fatal to Debug. Messages are built lazily: the delegate runs only when log4net
 * reports the level enabled, so formatting is skipped otherwise. Each entry is prefixed with a UTC
 * timestamp, a padded level name, and the caller's file and member names filled in by caller-info
 * attributes. The message and any exception chain follow.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using log4net; // added log4net library
using log4net.Repository;
using log4net.Config;
using MivoRia.Hawk.Agent.Service.Api.Models;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Servers
{
  public class LoggerWrapper : ILoggerWrapper
  {
    public LoggerWrapper()
    {
      // _log is static, so each new wrapper reassigns the same shared logger, obtained for the
      // Program type.
      _log = LogManager.GetLogger(typeof(MivoRia.Hawk.Agent.Service.Api.Servers.Program)); // log4net implementation

      // Check if log4net is not configured at this time
      // This defect is more noticeable in AspNet project when WebConfig is not definied at first run. We prefer to log this
      // infomation in console
      // http://stackoverflow.com/questions/27964139/log4net-in-console-application-in-net-core-not-configured-correctly
      ILoggerRepository repository = LogManager.GetRepository();
      // When log4net has no configuration yet, its configuration messages are echoed to the
      // console so setup problems surface there.
      if (!repository.Configured)
      {
        foreach (var configurationMessage in repository.ConfigurationMessages)
        {
          Console.WriteLine(configurationMessage);
        }
      }
    }

    public void Fatal(
        Func<string> method,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      // Checking IsFatalEnabled before calling method() keeps the delegate from running when the
      // level is off. The other levels follow the same pattern.
      if (_log.IsFatalEnabled)
      {
        // _levelIndicator is indexed 0 to 4 from Fatal to Debug, so these indices must match the
        // array order below.
        _log.Fatal((Format(_levelIndicator[0], callerFile, callerName, method(), exception)));
      }
    }
    public void Fatal(
        MivoRia.Hawk.Agent.Service.Api.Models.ErrorEntry errorEntry,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      // The ErrorEntry overloads wrap the message in a delegate and pass the caller info on
      // explicitly. This makes the log name the original caller rather than this overload.
      Fatal(() => { return errorEntry.message; }, exception, callerFile, callerName, callerLine);
    }

    public void Error(
        Func<string> method,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      if (_log.IsErrorEnabled)
      {
        _log.Error((Format(_levelIndicator[1], callerFile, callerName, method(), exception)));
      }
    }
    public void Error(
        MivoRia.Hawk.Agent.Service.Api.Models.ErrorEntry errorEntry,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      Error(() => { return errorEntry.message; }, exception, callerFile, callerName, callerLine);
    }

    public void Warning(
        Func<string> method,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      if (_log.IsWarnEnabled)
      {
        _log.Warn((Format(_levelIndicator[2], callerFile, callerName, method(), exception)));
      }
    }
    public void Warning(
        MivoRia.Hawk.Agent.Service.Api.Models.ErrorEntry errorEntry,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      Warning(() => { return errorEntry.message; }, exception, callerFile, callerName, callerLine);
    }

    public void Info(
        Func<string> method,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      if (_log.IsInfoEnabled)
      {
        _log.Info((Format(_levelIndicator[3], callerFile, callerName, method(), exception)));
      }
    }
    public void Info(
        MivoRia.Hawk.Agent.Service.Api.Models.ErrorEntry errorEntry,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      Info(() => { return errorEntry.message; }, exception, callerFile, callerName, callerLine);
    }

    public void Debug(
        Func<string> method,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      if (_log.IsDebugEnabled)
      {
        _log.Debug((Format(_levelIndicator[4], callerFile, callerName, method(), exception)));
      }
    }
    public void Debug(
        MivoRia.Hawk.Agent.Service.Api.Models.ErrorEntry errorEntry,
        Exception exception = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerName = "",
        [CallerLineNumber] int callerLine = 0)
    {
      Debug(() => { return errorEntry.message; }, exception, callerFile, callerName, callerLine);
    }

    private string Format(string levelIndicator, string callerFile, string callerName, string message, Exception exception = null)
    {
      // For example, "GET /tests" logged from GetTests in TestsModel.cs yields the UTC timestamp
      // with milliseconds, " INFO", then "TestsModel GetTests: GET /tests".
      string formattedMessage = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1} ", DateTime.UtcNow, levelIndicator) +
          string.Format("{0} {1}: {2}", Path.GetFileNameWithoutExtension(callerFile), callerName, message);

      // Walks the InnerException chain outermost first, appending each message and stack trace on
      // new lines until the chain ends.
      while (exception != null)
      {
        formattedMessage += Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace;
        exception = exception.InnerException;
      }

      return formattedMessage;
    }

    /// <summary>
    /// WARN and INFO carry a leading space so all five names are five characters wide and the log
    /// columns line up.
    /// </summary>
    private static readonly string[] _levelIndicator = { "FATAL", "ERROR", " WARN", " INFO", "DEBUG" };

    /// <summary>
    /// Shared by every LoggerWrapper instance and assigned in the constructor.
    /// </summary>
    private static ILog _log = null; // log4net implementation
  }
}
