// Stands in for the host program that loads the build-environment plug-ins: it loads one, sets
// its environment and prints what the plug-in found.
using System;
using System.Linq;
using System.Reflection;
using BuildEnvironmentPluginBaseClass;

namespace BuildEnvironmentHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: BuildEnvironmentHost.exe <plug-in assembly> [/nomodel]");
                return 2;
            }

            Type pluginType = Assembly.LoadFrom(args[0]).GetExportedTypes()
                .First(type => typeof(BuildEnvironment).IsAssignableFrom(type) && !type.IsAbstract);
            BuildEnvironment plugin = (BuildEnvironment)Activator.CreateInstance(pluginType);
            bool status = plugin.SetBuildEnvironment(args.Contains("/nomodel", StringComparer.OrdinalIgnoreCase));

            Console.WriteLine("Status: {0}", status);
            foreach (PropertyInfo property in typeof(BuildEnvironment).GetProperties())
            {
                Console.WriteLine("{0}: {1}", property.Name, property.GetValue(plugin));
            }
            return status ? 0 : 1;
        }
    }
}
