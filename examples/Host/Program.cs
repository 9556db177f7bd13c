// Example: plays the host for one part. Sets the part's settings, constructs its plug-in through the stand-in,
// then reads one cashier action a line from standard input and prints what the host shows.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.StandIn;

namespace Host
{
    public static class Program
    {
        private static readonly Dictionary<string, string> Parts = new Dictionary<string, string>
        {
        };

        public static int Main(string[] args)
        {
            if (args.Length == 0 || !Parts.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: Host.exe PART [setting=value ...]   PART: " + string.Join(", ", Parts.Keys));
                return 2;
            }
            var assembly = Assembly.Load(Parts[args[0]]);
            var settings = (SettingsBase)assembly.GetTypes().FirstOrDefault(t => t.FullName.EndsWith(".Properties.Settings"))
                ?.GetProperty("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
            foreach (var pair in args.Skip(1).Select(a => a.Split(new[] { '=' }, 2)))
                settings[pair[0]] = Convert.ChangeType(pair[1], settings.Properties[pair[0]].PropertyType);

            using (var host = new StandInHost(Path.Combine(Path.GetTempPath(), "standin-" + args[0])))
            {
                host.Shown += Console.WriteLine;
                host.Start(assembly);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(new[] { ' ' }, 2);
                    try
                    {
                        switch (words[0])
                        {
                            default:
                                Console.WriteLine("unknown action: " + words[0]);
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error: " + e.Message);
                    }
                }
            }
            return 0;
        }
    }
}
