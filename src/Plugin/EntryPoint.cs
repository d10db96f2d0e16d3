/*
 * Entry point for the plugin, tagged with a license module id, with FrontPlugin and
 * GeneralConstantsService supplied as the base class's generic arguments.
 */
using Autofac;
using Plugin.Sdk;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Plugin.App.Services;
using Serilog;

namespace Plugin
{
    [PluginLicenseModuleId(21_016_318)]
    public class EntryPoint : EntryPointWpfV8<FrontPlugin, GeneralConstantsService>
    {
        /// <summary>
        /// Returns a Serilog configuration with no sinks or enrichers added.
        /// </summary>
        protected override LoggerConfiguration GetLoggerConfiguration()
        {
            return new LoggerConfiguration();
        }

        /// <summary>
        /// Adds no registrations of its own and passes the builder and assembly straight to the
        /// base.
        /// </summary>
        public override ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            return base.PreBuild(builder, assembly);
        }
    }
}
