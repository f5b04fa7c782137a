using System;
using Mivoria.ExternalTRU;

// Usage: mono TraceRoute.exe [traceroute options] HOST
class Program
{
    static void Main(string[] args)
    {
        var result = TraceRouteUDP.main_func(args, 30000);
        Console.WriteLine(result.Item1);
        Console.WriteLine("exited: " + result.Item2);
    }
}
