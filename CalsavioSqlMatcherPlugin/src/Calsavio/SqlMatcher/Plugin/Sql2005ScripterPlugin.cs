/*
 * Connects to SQL Server through SMO, lists the server's databases and the SQL Server instances
 * visible on the network, and writes a database's schema to a T-SQL script file. A database can be
 * scripted from the connected server or from an MDF file that is attached for the duration of the
 * call. SetLoginSecure and SetLoginTimeout set fields that ConnectDB reads. ConnectDB then builds
 * the shared sc and server fields, which the listing and ScriptDatabase calls use. Both scripting
 * paths end in scriptDatabase_Base. Failures are caught rather than thrown: methods return false,
 * 0 or "", and the message text is kept in exception-text fields that callers read through
 * ErrorMessage and the connection-exception getters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Reflection;
using System.IO;

using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Calsavio.SqlMatcher.Interfaces;
using System.Collections.Specialized;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Calsavio.SqlMatcher.Plugin
{
    public class Sql2005ScripterPlugin : SMPluginBase.ScripterPluginBase, Calsavio.SqlMatcher.Interfaces.IDatabaseScripterPlugin,
        Calsavio.SqlMatcher.Interfaces.ISqlMatcherPlugin, Calsavio.SqlMatcher.Interfaces.IProvidesErrorInfo,
        Calsavio.SqlMatcher.Interfaces.IProvidesDebugInfo
    {
        /// <summary>
        /// Constant returned unchanged by GetThisLibVersionInfo.
        /// </summary>
        private const string LIB_VERSION_INFO = "20";

        /// <summary>
        /// Read by ConnectDB when it sets ServerConnection.ConnectTimeout, so a change through
        /// SetLoginTimeout only takes effect on the next ConnectDB call.
        /// </summary>
        private int loginTimeout = 30;

        /// <summary>
        /// Live connection made by ConnectDB; DisconnectDB disconnects it and sets it back to null.
        /// </summary>
        private ServerConnection sc;
        /// <summary>
        /// SMO server used for database listing and scripting. It is set by ConnectDB on success,
        /// nulled by resetConnectionInfo, and replaced by ScriptFromMDF with a server built on its
        /// own connection.
        /// </summary>
        private Microsoft.SqlServer.Management.Smo.Server server;
        /// <summary>
        /// Chooses integrated security over SQL login in ConnectDB, but only when a non-empty login
        /// is passed; an empty login forces integrated security regardless.
        /// </summary>
        private bool loginSecure;
        /// <summary>
        /// Result of the last successful RefreshSqlServerList; a failed refresh keeps the previous
        /// table.
        /// </summary>
        private DataTable _serversTable;
        /// <summary>
        /// Product and version summary built by ConnectDB after connecting; ConnectDB resets it to
        /// "" first, so a failed connection leaves it empty.
        /// </summary>
        private string versionString;
        
        /// <summary>
        /// Plugin Information
        /// </summary>
        #region Plugin Information
        public string Description
        {
            get { return "SQL Server 2005 Database Scripter"; }
        }

        public string Category
        {
            get { return "Database Scripter"; }
        }

        public double Sequence
        {
            get { return 1.0; }
        }

        private bool active;
        /// <summary>
        /// Reflects the last Initialize call and stays false until Initialize has loaded the
        /// assembly.
        /// </summary>
        public bool Active
        {
            get { return active; }
        }

        #endregion
        /// <summary>
        /// Virtual Plugin methods implementation
        /// </summary>
        #region Virtual Plugin Methods
        public void Initialize()
        {
            // Clears earlier text so that, after Initialize, ErrorOccurred reflects only this load
            // attempt.
            ClearMessage();
            try
            {
                //Try to load the database object- if it succeeds activate this plugin- otherwise, 
                //deactivate it.
                Assembly.Load("Microsoft.SqlServer.ConnectionInfo, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91");
                fullExceptionText = "";
                // Only reached when Assembly.Load did not throw.
                active = true;
            }
            catch (System.Exception ex)
            {
                fullExceptionText = ex.Message;
                active = false;
            }
        }
        #region Interfaces IProvidesErrorInfo
        public string ErrorMessage
        {
            get { return fullExceptionText; }
        }

        public void ClearMessage()
        {
            fullExceptionText = "";
        }

        /// <summary>
        /// True whenever the message text is anything other than the empty string.
        /// </summary>
        public bool ErrorOccurred()
        {
            return fullExceptionText != "";
        }
        #endregion

        /// <summary>
        /// Dropping server makes GetDatabaseListCount report an error and GetDatabaseListItem
        /// return "" until a later connection succeeds.
        /// </summary>
        protected override void resetConnectionInfo()
        {
            server = null;
        }
        #endregion

        #region Interface IDatabaseScripterPlugin
        /// <summary>
        /// Returns true only when the connection opened and the server's version information could
        /// be read. On every failure it returns false and passes the exception to
        /// setConnectionException. debugInfo records the last stage reached, so a failure inside
        /// sc.Connect leaves "stage11;exception1;exception2", and a success leaves ".".
        /// </summary>
        public bool ConnectDB(string serverName, string loginParam, string passwordParam)
        {
            ClearExceptionText();
            resetConnectionInfo();
            string login = Calsavio.Library.COM.DelphiComUtils.DecodeStringParam(loginParam);
            string password = Calsavio.Library.COM.DelphiComUtils.DecodeStringParam(passwordParam);
            debugInfo = "";
            try
            {
                
                ClearExceptionText();
                versionString = "";
                try
                {
                    debugInfo = "stage1";
                    // Any earlier connection is closed before sc is replaced.
                    DisconnectDB();
                    sc = new ServerConnection();

                    debugInfo = "stage2";
                    sc.ServerInstance = serverName;

                    debugInfo = "stage3";
                    // An empty login always selects integrated security. With a login given, the
                    // loginSecure field decides, and when it is true the login and password are
                    // not applied.
                    if (login == "")
                    {
                        debugInfo = "stage4";
                        sc.LoginSecure = true;
                        debugInfo = "stage5";
                    }
                    else
                    {
                        debugInfo = "stage6";
                        sc.LoginSecure = loginSecure;
                        debugInfo = "stage7";
                        if (loginSecure == false)
                        {
                            debugInfo = "stage7.1";
                            sc.Login = login;
                            debugInfo = "stage8";
                            sc.Password = password;
                            debugInfo = "stage9";
                        }
                    }
                    debugInfo = "stage10";
                    sc.ConnectTimeout = loginTimeout;
                    debugInfo = "stage11";
                    sc.Connect();
                    debugInfo = "stage12";
                }
                catch (ConnectionFailureException ex)
                {
                    debugInfo = debugInfo + ";exception1";
                    setConnectionException(ex);
                    debugInfo = debugInfo + ";exception2";
                    return false;
                }
                debugInfo = "stage13";
                // Set only after Connect succeeded, so server is never left pointing at a
                // connection that failed to open.
                server = new Microsoft.SqlServer.Management.Smo.Server(sc);
                debugInfo = "stage14";

                debugInfo = "stage15";
                // Keeps the first two dot-separated parts as a short version. For example,
                // VersionString "9.00.1399.06" gives ver "9.00", and versionString becomes Product
                // + "  9.00 - 9.00.1399.06 (" + Platform + ")".
                string [] vers = server.Information.VersionString.Split('.');
                string ver = vers[0] + "." + vers[1];

                versionString = server.Information.Product + "  " +
                    ver + " - " +
                    server.Information.VersionString + " (" +
                    server.Information.Platform + ")";

                debugInfo = ".";
                return true;
            }
            catch (Exception ex)
            {
                debugInfo = debugInfo + ";ex1";
                setConnectionException(ex);
                debugInfo = debugInfo + ";ex2";
                return false;
            }
        }

        public void ClearExceptionText()
        {
            fullExceptionText = "";
            innerExceptionText = "";
            connectionExceptionText = "";
            connectionInnerExceptionText = "";
        }

        public string GetVersionString()
        {
            return this.versionString;
        }

        /// <summary>
        /// Returns 0 with a message when no server is set; otherwise returns the count of the SMO
        /// Databases collection.
        /// </summary>
        public int GetDatabaseListCount()
        {
            ClearExceptionText();
            if (this.server == null)
            {
                fullExceptionText = "Unable to retrieve databases for server- not instantiated.";
                return 0;
            }
            return this.server.Databases.Count;
        }

        /// <summary>
        /// Reads the database at the given position in server.Databases. A null server returns ""
        /// without setting any message.
        /// </summary>
        public string GetDatabaseListItem(int index)
        {
            ClearExceptionText();
            if (this.server == null)
            {
                return "";
            }
            Database db = this.server.Databases[index];
            return db.Name;
        }

        /// <summary>
        /// Configures an SMO Transfer for db, generates the script in memory, and writes it to
        /// scriptFilePath. Each stage has its own catch, and the message names that stage plus
        /// dbIdentifier (or the file path for the write stage), so a caller can tell which stage
        /// failed. Returns true only if every stage succeeded.
        /// </summary>
        public bool scriptDatabase_Base(Database db, string scriptFilePath,
            string batchSeparator, bool CopyDefaults,
                   bool CopyRules, bool CopyStoredProcedures, bool CopyTables,
                   bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
                   bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible,
            bool outputUnicode, string dbIdentifier)
        {
            Encoding encoding;
            Transfer sqlTransfer;
            try
            {
                sqlTransfer = new Transfer(db);
            }
            catch (Exception ex)
            {
                StoreExceptionDetails("ScriptDatabase", "Creating transfer object: " + dbIdentifier, ex);
                return false;
            }
            try
            {
                sqlTransfer.Options.WithDependencies = true;
                // The same encoding is used for the Transfer options and for the StreamWriter
                // below. Encoding.Unicode is UTF-16, and Encoding.ASCII writes any non-ASCII
                // character as '?'.
                if (outputUnicode)
                {
                    sqlTransfer.Options.Encoding = Encoding.Unicode;
                    encoding = Encoding.Unicode;
                }
                else
                {
                    sqlTransfer.Options.Encoding = Encoding.ASCII;
                    encoding = Encoding.ASCII;
                }
                sqlTransfer.Options.ExtendedProperties = CopyExtendedProps;
                //Generates "IF NOT EXISTS" substatement
                sqlTransfer.Options.IncludeIfNotExists = true;
                sqlTransfer.Options.DriAll = true;
                sqlTransfer.Options.DriAllConstraints = true;
                sqlTransfer.Options.DriAllKeys = true;
                sqlTransfer.Options.DriChecks = true;
                sqlTransfer.Options.DriClustered = true;
                sqlTransfer.Options.DriDefaults = true;
                sqlTransfer.Options.DriForeignKeys = true;
                sqlTransfer.Options.DriIncludeSystemNames = true;
                sqlTransfer.Options.DriIndexes = true;
                sqlTransfer.Options.DriNonClustered = true;
                sqlTransfer.Options.DriPrimaryKey = true;
                sqlTransfer.Options.DriUniqueKeys = true;
                sqlTransfer.Options.DriWithNoCheck = true;
                sqlTransfer.Options.Bindings = true;
                sqlTransfer.Options.ClusteredIndexes = true;
                sqlTransfer.Options.Indexes = true;
                sqlTransfer.Options.NonClusteredIndexes = true;
                sqlTransfer.Options.Triggers = true;
                sqlTransfer.Options.Default = true;
                sqlTransfer.Options.FullTextCatalogs = true;
                sqlTransfer.Options.FullTextIndexes = true;
                sqlTransfer.Options.SchemaQualify = SchemaQualify;
                sqlTransfer.Options.SchemaQualifyForeignKeysReferences = SchemaQualify;
                sqlTransfer.Options.XmlIndexes = true;
                sqlTransfer.Options.TimestampToBinary = false;
                // Targets SQL Server 8.0 syntax; otherwise the server's own version is used.
                if (SQL2000Compatible)
                {
                    sqlTransfer.Options.SetTargetServerVersion(new ServerVersion(8, 0));
                }
                sqlTransfer.DropDestinationObjectsFirst = true;
                sqlTransfer.CopySchema = true;
                // CopyAllObjects is true only when all nine flags are true; if any one is false,
                // the per-category CopyAll settings below decide what gets scripted.
                sqlTransfer.CopyAllObjects = (CopyFunctions && CopyUDDTs && CopyViews &&
                    CopyDefaults && CopyExtendedProps && CopyRules && CopyStoredProcedures &&
                    CopyTables && CopyTriggers);
                sqlTransfer.CopyAllDefaults = CopyDefaults;
                sqlTransfer.CopyAllRules = CopyRules;
                sqlTransfer.CopyAllStoredProcedures = CopyStoredProcedures;
                sqlTransfer.CopyAllTables = CopyTables;
                sqlTransfer.CopyAllUserDefinedDataTypes = CopyUDDTs;
                sqlTransfer.CopyAllViews = CopyViews;
                sqlTransfer.CopyAllUserDefinedFunctions = CopyFunctions;
                sqlTransfer.CopyAllUserDefinedDataTypes = CopyUDDTs;
                sqlTransfer.CopyAllDatabaseTriggers = CopyTriggers;
            }
            catch (Exception ex)
            {
                StoreExceptionDetails("ScriptDatabase", "Setting properties: " + dbIdentifier, ex);
                return false;
            }
            StringCollection dbScript;
            try
            {

                // Scripting runs entirely in memory before the file is opened, so a scripting
                // failure leaves any existing file at scriptFilePath untouched.
                dbScript = sqlTransfer.ScriptTransfer();

            }
            catch (Exception ex)
            {
                StoreExceptionDetails("ScriptDatabase", "Script transfer: " + dbIdentifier, ex);
                return false;
            }
            try
            {
                // Passing false for append overwrites any existing file.
                using (StreamWriter scripter = new StreamWriter(scriptFilePath, false, encoding))
                {
                    try
                    {
                        // Writes the separator on its own line after every statement. With two
                        // statements and "GO", the file reads statement1, GO, statement2, GO.
                        foreach (string statement in dbScript)
                        {
                            scripter.WriteLine(statement);
                            scripter.WriteLine(batchSeparator);
                        }
                    }
                    finally
                    {
                        scripter.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                StoreExceptionDetails("ScriptDatabase", "Write to script file: " + scriptFilePath, ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the database by name on the server set by ConnectDB, then delegates to
        /// scriptDatabase_Base with the name as the identifier in messages. If no connection was
        /// made, server is null and the lookup's exception is stored by the catch.
        /// </summary>
        public bool ScriptDatabase(string databaseName, string scriptFilePath,
            string batchSeparator, bool CopyDefaults,
                   bool CopyRules, bool CopyStoredProcedures, bool CopyTables,
                   bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
                   bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible,
            bool outputUnicode)
        {
            ClearExceptionText();
            Database db;
            try
            {
                db = this.server.Databases[databaseName];
            }
            catch (Exception ex)
            {
                StoreExceptionDetails("ScriptDatabase", "Accessing database: " + databaseName, ex);
                return false;
            }
            return scriptDatabase_Base(db, scriptFilePath, batchSeparator, CopyDefaults, CopyRules,
                CopyStoredProcedures, CopyTables, CopyTriggers,
                CopyUDDTs, CopyViews, CopyFunctions, CopyExtendedProps,
                SchemaQualify, SQL2000Compatible, outputUnicode, databaseName);

        }

        /// <summary>
        /// Connects to serverInstance with integrated security, independently of ConnectDB, and
        /// replaces the server field with this connection. It then attaches the file under a fresh
        /// GUID name so the name cannot clash with an existing database, scripts it, and detaches
        /// it. The result is false on any failure, with the message stored under "ScriptFromMDF".
        /// </summary>
        public bool ScriptFromMDF(string serverInstance, string databaseFilePath, string scriptFilePath,
            string batchSeparator, bool CopyDefaults, bool CopyRules, bool CopyStoredProcedures, bool CopyTables,
                   bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
                   bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible,
            bool outputUnicode)
        {
            ClearExceptionText();
            try
            {
                SqlConnection BuiltInSqlConnection = new SqlConnection("Integrated Security=SSPI; Data Source=" + serverInstance);
                ServerConnection sConnection = new ServerConnection(BuiltInSqlConnection);
                server = new Microsoft.SqlServer.Management.Smo.Server(sConnection);

                StringCollection databaseFiles = new StringCollection();
                databaseFiles.Add(databaseFilePath);
                string guidName = System.Guid.NewGuid().ToString();
                Database db = null;
                bool needToDetach = true;
                try
                {
                    server.AttachDatabase(guidName, databaseFiles);
                }
                catch (FailedOperationException ex)
                {
                    if (ex.InnerException is SmoException)
                    {
                        foreach (Database db2 in server.Databases)
                        {
                            if ((db2.FileGroups.Count > 0) &&
                                (db2.FileGroups[0].Files.Count > 0) &&
                                (string.Compare(db2.FileGroups[0].Files[0].FileName, databaseFilePath, true) == 0))
                            {
                                db = db2;
                                needToDetach = false;
                                break;
                            }
                        }
                        if (db == null)
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                bool scripted = false;
                try
                {
                    if (db == null)
                    {
                        // Reached when the attach succeeded under guidName.
                        db = server.Databases[guidName];
                    }
                    scripted = scriptDatabase_Base(db, scriptFilePath, batchSeparator, CopyDefaults, CopyRules, CopyStoredProcedures,
                        CopyTables, CopyTriggers, CopyUDDTs, CopyViews, CopyFunctions, CopyExtendedProps, SchemaQualify,
                        SQL2000Compatible, outputUnicode, databaseFilePath);
                }
                finally
                {
                    // Runs even if scripting throws, so a database attached by this call is
                    // detached again. The false argument tells SMO not to update statistics before
                    // detaching.
                    if (needToDetach)
                    {
                        server.DetachDatabase(guidName, false);
                    }
                }
                return scripted;
            }
            catch (Exception ex)
            {
                StoreExceptionDetails("ScriptFromMDF", "Scripting MDF file: " + databaseFilePath, ex);
                return false;
            }
        }

        public string GetThisLibVersionInfo()
        {
            return LIB_VERSION_INFO;
        }

        /// <summary>
        /// Safe to call when nothing is connected. It also clears the exception text, which
        /// ConnectDB relies on only for the earlier connection.
        /// </summary>
        public void DisconnectDB()
        {
            ClearExceptionText();
            if (this.sc != null)
            {
                this.sc.Disconnect();
                this.sc = null;
            }
        }

        /// <summary>
        /// Sets the login mode used by the next ConnectDB call.
        /// </summary>
        public void SetLoginSecure(bool loginSecureValue)
        {
            ClearExceptionText();
            loginSecure = loginSecureValue;
        }

        public void SetLoginTimeout(int loginTimeoutValue)
        {
            ClearExceptionText();
            this.loginTimeout = loginTimeoutValue;
        }


        #endregion

        #region IScripting Members


        /// <summary>
        /// Runs a network enumeration of SQL Server instances; on failure, the message combines the
        /// outer and, if present, the inner exception text.
        /// </summary>
        public void RefreshSqlServerList()
        {
            ClearExceptionText();
            try
            {
                this._serversTable = SmoApplication.EnumAvailableSqlServers();
            }
            catch (Exception ex)
            {
                if (ex.InnerException == null)
                {
                    fullExceptionText = ex.Message;
                }
                else
                {
                    fullExceptionText = ex.Message + "; " + ex.InnerException.Message;
                }
            }
        }

        public int GetSqlServerListCount()
        {
            if (this._serversTable == null)
            {
                return 0;
            }
            return this._serversTable.Rows.Count;
        }

        /// <summary>
        /// Returns the Name column of the row at index, or "" when no list has been loaded or index
        /// is outside 0 to Count-1.
        /// </summary>
        public string GetSqlServerItem(int index)
        {
            if (_serversTable == null)
            {
                return "";
            }
            if (index >= 0 && index < _serversTable.Rows.Count)
            {
                DataRow dr = _serversTable.Rows[index];
                return (string)dr["Name"];
            }
            return "";
        }

        /// <summary>
        /// Constructing a parameterless Server without connecting checks only whether the SMO types
        /// can be loaded and instantiated.
        /// </summary>
        public bool IsSmoAvailable()
        {
            ClearExceptionText();
            try
            {
                new Microsoft.SqlServer.Management.Smo.Server();
                return true;
            }
            catch (Exception ex)
            {
                fullExceptionText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Always returns "" whatever the input.
        /// </summary>
        public string GetVersionFromVersionText(string versionText)
        {
            return "";
        }


        /// <summary>
        /// Because Pre-SQL 2005 servers can't read scripts written for 2005 servers, we need to 
        /// specify the version rather than let it get implied in the script.  So we imply the 
        /// versions that the script would be compatible with.
        /// </summary>
        /// <param name="versionText"></param>
        /// <returns></returns>
        public string GetCompatVersionsText(string versionText)
        {
            // The loop walks versions while entries are added to the separate copy newVers,
            // because adding to the list being enumerated would make foreach throw
            // InvalidOperationException. For text containing "sv2005", ensureVersionInList is
            // called for "sv2000", "sv70" and "sv65"; for "sv70" alone, only for "sv65".
            List<string> versions = getVersionsFromText(versionText);
            List<string> newVers = new List<string>();
            newVers.AddRange(versions);
            foreach (string ver in versions)
            {
                //Version 2005 scripts should work for all lower versions.
                if (ver == "sv2005")
                {
                    ensureVersionInList(newVers, "sv2000");
                    ensureVersionInList(newVers, "sv70");
                    ensureVersionInList(newVers, "sv65");
                }
                //Version 2000 scripts should work for everything but 2005 versions.
                if (ver == "sv2000")
                {
                    ensureVersionInList(newVers, "sv70");
                    ensureVersionInList(newVers, "sv65");
                }
                //Version 70 scripts should work for everything but 2005 and 2000 versions.
                if (ver == "sv70")
                {
                    ensureVersionInList(newVers, "sv65");
                }
            }
            return getVersionTextFromList(newVers);
        }

        /// <summary>
        /// Fixed identifier in the same "sv" form used by GetCompatVersionsText.
        /// </summary>
        public string GetClientLibraryVersion()
        {
            return "sv2005";
        }
        #endregion


        /// <summary>
        /// Explicit interface implementation that returns the base class's connection exception
        /// text unchanged.
        /// </summary>
        string IDatabaseScripterPlugin.GetConnectionExceptionText()
        {
 	        return base.GetConnectionExceptionText();
        }

        /// <summary>
        /// Explicit interface implementation that returns the base class's inner connection
        /// exception text unchanged.
        /// </summary>
        string IDatabaseScripterPlugin.GetConnectionInnerExceptionText()
        {
            return base.GetConnectionInnerExceptionText();
        }
    }
}
