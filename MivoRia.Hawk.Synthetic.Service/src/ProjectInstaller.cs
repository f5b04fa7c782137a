/*
 * Registers the service installer under the executing assembly's title and a description read from
 * that assembly; the static constructor fills both fields before any instance exists, so the base
 * constructor always receives them resolved.
 */
namespace MivoRia.Hawk.Synthetic.Service
{
    using System;
    using System.Reflection;
    using MivoRia.Common.Core.Utility;
    using MivoRia.Common.Server.Service;

    public class ProjectInstaller : CommonProjectInstaller
    {
        private static readonly string ServiceDescription;
        private static readonly string ServiceName;

        static ProjectInstaller()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var titleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyTitleAttribute));
            // Without an AssemblyTitle attribute, the assembly's simple name becomes the service
            // name instead.
            ServiceName = titleAttribute != null ? titleAttribute.Title : assembly.GetName().Name;
            ServiceDescription = ProcessUtility.GetDescriptionFromAssembly(assembly);
        }

        public ProjectInstaller()
            : base(ServiceName, ServiceDescription)
        {
        }
    }
}
