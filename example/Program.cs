/*
 * Takes a settings file path and at least two server names, and shows progress in a tray icon. It
 * merges the servers into a ServerConfig and stores the preferred one as a user preference, then
 * reads it back. It writes the preferred server and the merged list to the settings file with
 * XStreamUtil, loads that file again and prints both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaldeLia;

namespace Example
{
    /// <summary>
    /// The example's own settings file: the servers that it saves and loads.
    /// </summary>
    public class ExampleSettings
    {
        public string PreferredServer;
        public string[] Servers;
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments the program prints usage and returns exit code 2
            // before any tray icon is created.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example.exe SETTINGS_FILE PREFERRED_SERVER WHITELIST_SERVER [FURTHER_SERVER...]");
                return 2;
            }

            // The using block disposes the tray icon when the work ends, also when an exception
            // leaves it.
            using (var tray = new TrayNotifier("DaldeLia example", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tellevex"), null, false))
            {
                tray.UpdateInfo("Saving the servers", TrayNotifierState.Working, false);

                // args[1] is the preferred server and args[2] the whitelist; with exactly three
                // arguments Skip(3) gives an empty "further" array.
                var config = ServerConfig.Create(new Dictionary<string, string[]>
                {
                    ["TellevexServers.preferred"] = new[] { args[1] },
                    ["TellevexServers.whitelist"] = new[] { args[2] },
                    ["TellevexServers.further"] = args.Skip(3).ToArray(),
                });

                Utils.SetUserPreference("Example", "PreferredServer", config.PreferredServer);
                Console.WriteLine("Preferred server in the preferences: " + Utils.GetUserPreference("Example", "PreferredServer"));

                var settingsFile = new XStreamUtil<ExampleSettings>();
                var saved = new ExampleSettings { PreferredServer = config.PreferredServer, Servers = config.Servers.ToArray() };
                settingsFile.Save(saved, args[0]);
                Console.WriteLine("Saved to " + args[0] + ": " + string.Join(", ", saved.Servers));
                var loaded = settingsFile.Load(args[0]);
                Console.WriteLine("Loaded from " + args[0] + ": preferred " + loaded.PreferredServer + ", servers " + string.Join(", ", loaded.Servers));

                tray.UpdateInfo("Servers saved", TrayNotifierState.Normal, false);
            }
            return 0;
        }
    }
}
