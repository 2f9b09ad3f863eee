/*
 * Declares the calls a host uses to reach a database server through a plug-in: connect, list
 * databases, script a database or an .mdf file, enumerate servers and report versions. Each list
 * is read as a count and then an item by index from 0 to count - 1. In the example, a job connects
 * first and disconnects last.
 */
using System;

namespace Calsavio.SqlMatcher.Interfaces
{
    /// <summary>
    /// The calls through which the host connects to a database server, lists its databases and
    /// scripts a database or an .mdf file.
    /// </summary>
    public interface IDatabaseScripterPlugin
    {
        #region Connection
        /// <summary>
        /// The result tells whether the connection was made. The reason for a failure is read
        /// afterwards through the two connection text calls.
        /// </summary>
        bool ConnectDB(string serverName, string loginParam, string passwordParam);
        void ClearExceptionText();
        string GetConnectionExceptionText();
        string GetConnectionInnerExceptionText();
        string GetVersionString();
        void DisconnectDB();
        void SetLoginSecure(bool loginSecureValue);
        /// <summary>
        /// The example's tests call this before ConnectDB, so that a failed connect returns
        /// quickly.
        /// </summary>
        void SetLoginTimeout(int loginTimeoutValue);
        #endregion

        #region Databases and scripting
        int GetDatabaseListCount();
        string GetDatabaseListItem(int index);
        bool ScriptDatabase(string databaseName, string scriptFilePath,
            string batchSeparator, bool CopyDefaults,
                   bool CopyRules, bool CopyStoredProcedures, bool CopyTables,
                   bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
                   bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible,
            bool outputUnicode);
        /// <summary>
        /// Takes its own server instance, so the example calls it without a ConnectDB before it.
        /// </summary>
        bool ScriptFromMDF(string serverInstance, string databaseFilePath, string scriptFilePath,
            string batchSeparator, bool CopyDefaults, bool CopyRules, bool CopyStoredProcedures, bool CopyTables,
                   bool CopyTriggers, bool CopyUDDTs, bool CopyViews, bool CopyFunctions,
                   bool CopyExtendedProps, bool SchemaQualify, bool SQL2000Compatible,
            bool outputUnicode);
        #endregion

        #region Servers and versions
        /// <summary>
        /// Fills the list that GetSqlServerListCount and GetSqlServerItem read, so it must come
        /// before them.
        /// </summary>
        void RefreshSqlServerList();
        int GetSqlServerListCount();
        string GetSqlServerItem(int index);
        bool IsSmoAvailable();
        string GetThisLibVersionInfo();
        string GetVersionFromVersionText(string versionText);
        /// <summary>
        /// The text is a semicolon-separated list of version names.
        /// </summary>
        string GetCompatVersionsText(string versionText);
        string GetClientLibraryVersion();
        #endregion
    }
}
