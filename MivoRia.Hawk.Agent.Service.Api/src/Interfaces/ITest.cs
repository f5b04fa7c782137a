/*
 * Carries one test run: its bearer token, a test type, one URL or several, and string parameters.
 * It also holds the async and proxy flags, an execution id, start and end times, and the outcome
 * as JSON strings and process ids. Parameters has no setter, so callers fill the existing
 * dictionary rather than replace it.
 */
using System;
using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITest
    {
        string BearerToken { get; set; }
        string TestType { get; set; }
        string TestUrl { get; set; }
        IList<string> TestUrls { get; set; }
        IDictionary<string, string> Parameters { get; }
        bool IsAsync { get; set; }
        bool UseNetworkSettingsFile { get; set; }
        bool HasProxyConfig { get; set; }
        string ProxyServerHostName { get; set; }
        string ProxyServerPort { get; set; }
        TestId TestExecutionId { get; set; }
        DateTime StartTime { get; set; }
        DateTime EndTime { get; set; }
        string[] JsonResults { get; set; }
        string TestPath { get; set; }
        int[] ProcessIds { get; set; }
    }
}
