/*
 * Adds a separate record of connection failures and helpers that store a list of version strings
 * as one semicolon-separated text. setConnectionException writes both the connection fields and
 * the base error fields, so ErrorOccurred turns true after a connection failure. ClearErrorMessage
 * resets only the base copies, and the connection text stays. Subclasses must supply
 * resetConnectionInfo.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Calsavio.SqlMatcher.Interfaces;
using Calsavio.SqlMatcher.Plugin;

namespace SMPluginBase
{
    //base class for the scripter plugin interface
    public abstract class ScripterPluginBase: PluginBase
    {
        protected string connectionExceptionText = "";
        protected string connectionInnerExceptionText = "";

        protected abstract void resetConnectionInfo();

        /// <summary>
        /// Only the first inner exception's message is kept. When there is none, both inner fields
        /// are blanked so text from an earlier failure does not remain.
        /// </summary>
        public void setConnectionException(Exception ex)
        {
            this.connectionExceptionText = ex.Message;
            this.fullExceptionText = ex.Message;
            if (ex.InnerException != null)
            {
                this.connectionInnerExceptionText = ex.InnerException.Message;
                this.innerExceptionText = ex.InnerException.Message;
            }
            else
            {
                this.connectionInnerExceptionText = "";
                this.innerExceptionText = "";
            }
        }
        public string GetConnectionExceptionText()
        {
            return this.connectionExceptionText;
        }
        public string GetConnectionInnerExceptionText()
        {
            return this.connectionInnerExceptionText;
        }

        /// <summary>
        /// Split keeps empty entries: "a;;b" yields three items, the middle one empty, and an empty
        /// string yields one empty item.
        /// </summary>
        protected List<string> getVersionsFromText(string versionText)
        {
            string[] versionArray = versionText.Split(';');
            List<string> returnList = new List<string>();
            foreach (string version in versionArray)
            {
                returnList.Add(version);
            }
            return returnList;
        }
        /// <summary>
        /// A separator is added only when the builder already holds text. ["a","b"] gives "a;b",
        /// but ["", "b"] gives "b", not ";b".
        /// </summary>
        protected string getVersionTextFromList(List<string> versions)
        {
            StringBuilder tempBuilder = new StringBuilder();
            foreach (string version in versions)
            {
                if (tempBuilder.Length > 0)
                { tempBuilder.Append(";"); }
                tempBuilder.Append(version);
            }
            return tempBuilder.ToString();
        }
        /// <summary>
        /// Appends only when no equal string is present, so entries keep the order of their first
        /// insertion.
        /// </summary>
        protected void ensureVersionInList(List<string> newVersions, string version)
        {
            if (!newVersions.Contains(version))
            {
                newVersions.Add(version);
            }
        }
    }
}
