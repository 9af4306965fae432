using System;

namespace utils
{
    public class DynamicAssemblyLoader
    {
        /// <summary>
        /// Creates an application domain based at applicationBase, or at the current domain's base
        /// for null.
        /// </summary>
        public AppDomain CreateAppDomain(string applicationBase)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = applicationBase ?? AppDomain.CurrentDomain.BaseDirectory;
            return AppDomain.CreateDomain("DynamicAssemblyLoader", null, setup);
        }
    }
}
