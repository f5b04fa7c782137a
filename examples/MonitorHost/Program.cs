/*
 * Parses the options into a capabilities dictionary and a list of URLs. It then loads every
 * concrete ITestMonitor exported by the plug-in assemblies in its own folder. Each URL runs in one
 * session on the first plug-in that claims the URL's scheme, and the result data is printed to the
 * console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MivoRia.Agent.Monitor.Domain.Entities;
using MivoRia.Agent.Monitor.Sdk.Host;
using MivoRia.Agent.Monitor.Sdk.Interfaces;

// Does the test engine's part for the monitor plug-ins beside it:
//   mono MonitorHost.exe [--send TEXT] [--ignore-ssl-errors] URL...
class Program
{
    static int Main(string[] args)
    {
        var capabilities = new Dictionary<string, object>();
        var urls = new List<Uri>();
        for (int i = 0; i < args.Length; i++)
        {
            // Backslash sequences typed as \r and \n become real CR and LF before UTF-8 encoding,
            // so "GET /\r\n" sends 7 bytes. A later --send replaces an earlier one. A --send with
            // no following text falls through to the URL branch, where new Uri throws.
            if (args[i] == "--send" && i + 1 < args.Length)
            {
                string text = args[++i].Replace("\\r", "\r").Replace("\\n", "\n");
                capabilities["common.test.send-data-bytes"] = Encoding.UTF8.GetBytes(text);
            }
            else if (args[i] == "--ignore-ssl-errors")
            {
                capabilities["common.test.flag.ignore-ssl-errors"] = true;
            }
            else
            {
                urls.Add(new Uri(args[i]));
            }
        }

        var host = new HostContext();
        string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        // Each matching type is created through its parameterless constructor, and a type without
        // one makes Activator.CreateInstance throw. Interfaces count as abstract, so they are
        // skipped.
        ITestMonitor[] monitors = Directory.GetFiles(folder, "MivoRia.Agent.Monitor.Plugins.*.dll")
            .SelectMany(file => Assembly.LoadFrom(file).GetExportedTypes())
            .Where(type => typeof(ITestMonitor).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (ITestMonitor)Activator.CreateInstance(type))
            .ToArray();

        foreach (Uri url in urls)
        {
            // Monitors are tried in load order and the first match wins. Uri.Scheme is always
            // lower-case, so SchemeIds must hold lower-case names to match.
            ITestMonitor monitor = monitors.FirstOrDefault(m => m.SchemeIds.Contains(url.Scheme));
            if (monitor == null)
            {
                Console.WriteLine($"{url}: no plug-in handles the scheme {url.Scheme}");
                continue;
            }
            Console.WriteLine($"{url} ({monitor.Name})");
            Print("test", RunTest(monitor, host, url, capabilities));
        }
        return 0;
    }

    /// <summary>
    /// Each cast throws InvalidCastException when the monitor does not implement that
    /// IRequiresProvider interface or its session is not an ICommandExecutorSessionTemporary. The
    /// capabilities go out in NewSessionCommand before GetCommand sends the URL.
    /// </summary>
    public static ITestResults RunTest(ITestMonitor monitor, ITestMonitorHostContext host, Uri url,
        IDictionary<string, object> capabilities, CancellationToken cancellationToken = default(CancellationToken))
    {
        ((IRequiresProvider<ISocketServicesProvider>)monitor).Provider = new SocketServicesProvider();
        ((IRequiresProvider<IDnsResolverProvider>)monitor).Provider = new DnsResolverProvider(host.TimingProvider);
        monitor.Initialize(host);
        ICommandExecutorSession session = monitor.CreateTestSession(cancellationToken);
        session.ExecuteCommand(new NewSessionCommand(new TestMonitorCapabilities(capabilities)));
        session.ExecuteCommand(new GetCommand(url));
        return ((ICommandExecutorSessionTemporary)session).EndSession();
    }

    /// <summary>
    /// Step numbers restart at 1 for each page and metric numbers restart for each step, which
    /// gives labels such as "step 2 metric 3".
    /// </summary>
    static void Print(string name, ITestResults results)
    {
        Print(name, results.OtherData);
        foreach (IMonitorTestResults page in results.MonitorResults)
        {
            int step = 0;
            foreach (IStepResults stepResults in page.StepResults)
            {
                Print($"step {++step}", stepResults.OtherData);
                int metric = 0;
                foreach (IMetricItem item in stepResults.Metrics)
                {
                    Print($"step {step} metric {++metric}", item.MetricData);
                }
            }
        }
    }

    /// <summary>
    /// A null dictionary prints nothing. Byte arrays print as hyphenated hex, so bytes 0x48 and
    /// 0x69 show as 48-69.
    /// </summary>
    static void Print(string name, IReadOnlyDictionary<string, object> data)
    {
        foreach (var pair in data ?? new Dictionary<string, object>())
        {
            object value = pair.Value is byte[] ? BitConverter.ToString((byte[])pair.Value) : pair.Value;
            Console.WriteLine($"  {name}: {pair.Key} = {value}");
        }
    }
}
