namespace MivoRia.Hawk.Agent.Service.Api.Properties
{
    /// <summary>
    /// Strongly typed access to the embedded Properties/Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager(
                        "MivoRia.Hawk.Agent.Service.Api.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
