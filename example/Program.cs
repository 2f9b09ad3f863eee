/*
 * Runs one job chosen by args[0] through a single plug-in. The plug-in is built and started, and
 * the program returns 1 when the plug-in is not Active. After each plug-in call that can fail,
 * reportError reads the plug-in's error state, and a failure ends the job with 1. The check has to
 * follow that call directly, because the plug-in keeps its error text between calls. A finished
 * job returns 0, while an unknown command or too few arguments prints the usage and returns 2.
 */
using System;
using Calsavio.SqlMatcher.Plugin;

namespace CalsavioSqlMatcherExample
{
    /// <summary>
    /// Plays the host program's part: creates the plug-in, starts it and runs one job from the
    /// command line through the plug-in's own calls.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Brackets mark the optional login and password of databases; when they are left out, the
        /// connect gets empty strings.
        /// </summary>
        private const string USAGE = "usage: example servers | databases SERVER [LOGIN PASSWORD] | " +
            "script SERVER LOGIN PASSWORD DATABASE FILE | mdf SERVER MDFFILE FILE | compat VERSIONS";

        public static int Main(string[] args)
        {
            Sql2005ScripterPlugin plugin = new Sql2005ScripterPlugin();
            // Initialize must run before Active and Description are read, because it decides
            // whether the plug-in is usable.
            plugin.Initialize();
            Console.WriteLine(plugin.Description);
            if (!plugin.Active)
            {
                Console.WriteLine(plugin.ErrorMessage);
                return 1;
            }
            // With no arguments the command is "", which matches no branch and falls through to
            // the usage.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "servers")
            {
                plugin.RefreshSqlServerList();
                if (reportError(plugin))
                {
                    return 1;
                }
                int count = plugin.GetSqlServerListCount();
                Console.WriteLine(count + " server(s)");
                for (int i = 0; i < count; i++)
                {
                    Console.WriteLine(plugin.GetSqlServerItem(i));
                }
                return 0;
            }
            if (command == "databases" && args.Length >= 2)
            {
                // A failed connect does not stop the job here; the error check after
                // GetDatabaseListCount ends it.
                connect(plugin, args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : "");
                Console.WriteLine(plugin.GetVersionString());
                int count = plugin.GetDatabaseListCount();
                if (reportError(plugin))
                {
                    return 1;
                }
                Console.WriteLine(count + " database(s)");
                for (int i = 0; i < count; i++)
                {
                    Console.WriteLine(plugin.GetDatabaseListItem(i));
                }
                plugin.DisconnectDB();
                return 0;
            }
            if (command == "script" && args.Length >= 6)
            {
                connect(plugin, args[1], args[2], args[3]);
                // After the separator "GO", ten flags are true, from CopyDefaults through
                // SchemaQualify. SQL2000Compatible and outputUnicode are false. The return value
                // is ignored, and success is read through reportError instead.
                plugin.ScriptDatabase(args[4], args[5], "GO", true, true, true, true, true, true, true,
                    true, true, true, false, false);
                if (reportError(plugin))
                {
                    return 1;
                }
                plugin.DisconnectDB();
                Console.WriteLine("Scripted " + args[4] + " to " + args[5]);
                return 0;
            }
            if (command == "mdf" && args.Length >= 4)
            {
                // The same flag set as in the script job, for an .mdf file scripted on the named
                // server instance.
                plugin.ScriptFromMDF(args[1], args[2], args[3], "GO", true, true, true, true, true, true, true,
                    true, true, true, false, false);
                if (reportError(plugin))
                {
                    return 1;
                }
                Console.WriteLine("Scripted " + args[2] + " to " + args[3]);
                return 0;
            }
            // No connection is needed here. For example, "sv2005" prints
            // "sv2005;sv2000;sv70;sv65", as the job tests expect.
            if (command == "compat" && args.Length >= 2)
            {
                Console.WriteLine("client library: " + plugin.GetClientLibraryVersion());
                Console.WriteLine("plug-in library: " + plugin.GetThisLibVersionInfo());
                Console.WriteLine(plugin.GetCompatVersionsText(args[1]));
                return 0;
            }
            Console.WriteLine(USAGE);
            return 2;
        }

        /// <summary>
        /// Connects; a failed connect is reported with its inner text and debug trail, and the job
        /// goes on, so its next call reports in its own error that no server is connected.
        /// </summary>
        private static void connect(Sql2005ScripterPlugin plugin, string server, string login, string password)
        {
            // The return value is ignored, because reportError reads the same outcome from the
            // error state.
            plugin.ConnectDB(server, login, password);
            if (reportError(plugin))
            {
                // The inner exception text and the debug trail are printed only after a failed
                // connect.
                Console.WriteLine(plugin.GetConnectionInnerExceptionText());
                Console.WriteLine(plugin.DebugMessage);
            }
        }

        /// <summary>
        /// Prints the plug-in's error text when its last call failed.
        /// </summary>
        private static bool reportError(Sql2005ScripterPlugin plugin)
        {
            // Relies on ErrorOccurred describing the call made just before.
            if (!plugin.ErrorOccurred())
            {
                return false;
            }
            Console.WriteLine(plugin.ErrorMessage);
            return true;
        }
    }
}
