/*
 * Entry point: names the application after its assembly title, then creates and runs the service.
 */
using System;
using MivoRia.Common.Core.Utility;

namespace MivoRia.Hawk.Synthetic.Service
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ProcessUtility.UseAssemblyTitleAsApplicationName = true;
            HawkSyntheticNodeService.Init();
        }
    }
}
