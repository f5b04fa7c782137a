/*
 * Declares five severity levels, from Fatal down to Debug. Each level takes either a Func<string>
 * or an ErrorEntry, plus an optional exception. The caller attributes make the compiler fill in
 * the calling file path, member name and line number, so callers normally pass none of them. An
 * explicit value for any of them replaces what the compiler would supply. The Func<string> form
 * hands over a delegate rather than finished text, so the message is built only if an
 * implementation invokes it. NetworkMediator uses both forms: an ErrorEntry for a refused change
 * and a lambda for a timeout notice.
 */
using System;
using System.Runtime.CompilerServices;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ILoggerWrapper
    {
        void Fatal(Func<string> method, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Fatal(ErrorEntry errorEntry, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Error(Func<string> method, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Error(ErrorEntry errorEntry, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Warning(Func<string> method, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Warning(ErrorEntry errorEntry, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Info(Func<string> method, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Info(ErrorEntry errorEntry, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Debug(Func<string> method, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
        void Debug(ErrorEntry errorEntry, Exception exception = null, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0);
    }
}
