/*
 * Drives the plug-in through one job per test, each on a freshly started instance, and checks the
 * return values, the error state, the debug trail and the files. With no server present, connects
 * go to port 1 on loopback with a login timeout of 1, so they fail quickly. One test loads a
 * second copy of the plug-in assembly where SMO's ConnectionInfo fails to load, and it checks that
 * starting leaves the plug-in inactive. The scripting tests write to unique temp paths and assert
 * that no file appears after a failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Calsavio.SqlMatcher.Interfaces;
using Calsavio.SqlMatcher.Plugin;
using Xunit;

namespace CalsavioSqlMatcherPlugin.Tests
{
    /// <summary>
    /// One test a job, through the plug-in as the example joins it. No SQL Server runs here: a
    /// connection goes to a closed port on the loopback address.
    /// </summary>
    public class PluginJobTests
    {
        /// <summary>
        /// Uses SQL Server's "host,port" form: loopback address, port 1.
        /// </summary>
        private const string CLOSED_PORT = "127.0.0.1,1";

        /// <summary>
        /// Starts the plug-in the way the example does, with the constructor followed by
        /// Initialize.
        /// </summary>
        private static Sql2005ScripterPlugin startedPlugin()
        {
            Sql2005ScripterPlugin plugin = new Sql2005ScripterPlugin();
            plugin.Initialize();
            return plugin;
        }

        [Fact]
        public void StartLoadsSmoAndActivates()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            Assert.True(plugin.Active);
            Assert.False(plugin.ErrorOccurred());
        }

        /// <summary>
        /// Loads the plug-in again where SMO's ConnectionInfo assembly is present but fails to load.
        /// </summary>
        private class FailingSmoLoadContext : AssemblyLoadContext
        {
            /// <summary>
            /// Returning null for every other name leaves the resolution to the default context, so
            /// only ConnectionInfo fails.
            /// </summary>
            protected override Assembly Load(AssemblyName assemblyName)
            {
                if (assemblyName.Name == "Microsoft.SqlServer.ConnectionInfo")
                {
                    throw new FileLoadException("load failed", assemblyName.FullName);
                }
                return null;
            }
        }

        [Fact]
        public void StartDeactivatesWhenSmoFailsToLoad()
        {
            // This copy's types differ from the test's own Sql2005ScripterPlugin type, so the
            // instance is created by reflection from the type's full name.
            Assembly pluginAssembly = new FailingSmoLoadContext().LoadFromAssemblyPath(
                typeof(Sql2005ScripterPlugin).Assembly.Location);
            // The interfaces come from the shared Calsavio assembly, so the host's calls reach this copy.
            ISqlMatcherPlugin plugin = (ISqlMatcherPlugin)Activator.CreateInstance(
                pluginAssembly.GetType(typeof(Sql2005ScripterPlugin).FullName));
            plugin.Initialize();
            // The plug-in is expected to stay inactive and keep a non-empty reason in
            // ErrorMessage.
            Assert.False(plugin.Active);
            Assert.NotEqual("", ((IProvidesErrorInfo)plugin).ErrorMessage);
        }

        [Fact]
        public void SmoIsAvailable()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            Assert.True(plugin.IsSmoAvailable());
            Assert.False(plugin.ErrorOccurred());
        }

        [Fact]
        public void ConnectToClosedPortReportsConnectionFailure()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            IDatabaseScripterPlugin scripter = plugin;
            // Keeps the refused connect short.
            scripter.SetLoginTimeout(1);
            Assert.False(scripter.ConnectDB(CLOSED_PORT, "sa", "secret"));
            Assert.True(plugin.ErrorOccurred());
            // The connection exception text and ErrorMessage are expected to hold the same text.
            Assert.Equal(scripter.GetConnectionExceptionText(), plugin.ErrorMessage);
            Assert.NotEqual("", scripter.GetConnectionInnerExceptionText());
            // The debug trail must end with the stage the connect reached and two exception
            // markers.
            Assert.EndsWith("stage11;exception1;exception2", plugin.DebugMessage);
            // After a failed connect the version string is "".
            Assert.Equal("", scripter.GetVersionString());

            // A COM caller sends empty strings as null: they must reach the same stage.
            Assert.False(scripter.ConnectDB(CLOSED_PORT, null, null));
            // The null login and password must leave the same trail ending as the empty strings
            // did.
            Assert.EndsWith("stage11;exception1;exception2", plugin.DebugMessage);
        }

        [Fact]
        public void DatabaseListWithoutServerIsEmpty()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            // Without a connected server the count is 0, and ErrorMessage names the missing server
            // object.
            Assert.Equal(0, plugin.GetDatabaseListCount());
            Assert.Contains("not instantiated", plugin.ErrorMessage);
            // Asking for an item past the empty list gives "" rather than throwing. After that
            // call ErrorOccurred is expected to be false.
            Assert.Equal("", plugin.GetDatabaseListItem(0));
            Assert.False(plugin.ErrorOccurred());
        }

        [Fact]
        public void ScriptDatabaseWithoutServerFailsAndWritesNothing()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            // The GUID name ensures that the later File.Exists check can only see a file written
            // by this call.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sql");
            Assert.False(plugin.ScriptDatabase("master", file, "GO", true, true, true, true, true, true,
                true, true, true, true, false, false));
            // The error ends with the "<<method;stage>>" tag and names the database in the stage.
            Assert.EndsWith("<<ScriptDatabase;Accessing database: master>>", plugin.ErrorMessage);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ScriptFromMdfAgainstClosedPortFailsAndWritesNothing()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sql");
            // The .mdf path need not exist, because the connect to the closed port fails first.
            string mdf = Path.Combine(Path.GetTempPath(), "some.mdf");
            Assert.False(plugin.ScriptFromMDF(CLOSED_PORT, mdf, file, "GO", true, true, true, true, true,
                true, true, true, true, true, false, false));
            // The first inner cause is listed on its own line, in the format that PluginRuleTests
            // checks.
            Assert.Contains("\r\ninner1: ", plugin.ErrorMessage);
            Assert.EndsWith("<<ScriptFromMDF;Scripting MDF file: " + mdf + ">>", plugin.ErrorMessage);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ServerListAgreesWithFailedEnumeration()
        {
            Sql2005ScripterPlugin plugin = startedPlugin();
            plugin.RefreshSqlServerList();
            // SMO's enumeration fails on these machines: the error is kept and the list stays empty.
            Assert.True(plugin.ErrorOccurred());
            Assert.Equal(0, plugin.GetSqlServerListCount());
            // An index past the end and a negative index both give "".
            Assert.Equal("", plugin.GetSqlServerItem(0));
            Assert.Equal("", plugin.GetSqlServerItem(-1));
        }

        /// <summary>
        /// Each case appends the older versions that are not already present. "sv70;sv2000" already
        /// has those two, so only sv65 is added. "sv65;other" has nothing older, so it stays
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("sv2005", "sv2005;sv2000;sv70;sv65")]
        [InlineData("sv70;sv2000", "sv70;sv2000;sv65")]
        [InlineData("sv65;other", "sv65;other")]
        public void CompatVersionsAddOlderVersionsOnce(string versions, string expected)
        {
            Assert.Equal(expected, startedPlugin().GetCompatVersionsText(versions));
        }
    }
}
