/*
 * Collects error and debug text for plugins as plain strings. StoreExceptionDetails flattens an
 * exception and up to five inner exceptions into one message tagged with the method and stage.
 * ErrorOccurred reports whether that message is non-empty, and the clear methods reset the fields
 * to empty strings.
 */
using System;
using Calsavio.SqlMatcher.Interfaces;

namespace Calsavio.SqlMatcher.Plugin
{
    //Base class for the interface with a plugin
    //provides the exception and error, debug methods and properties
    public class PluginBase : IProvidesErrorInfo, IProvidesDebugInfo
    {
        protected string fullExceptionText = "";
        protected string innerExceptionText = "";
        protected string debugInfo = "";

        /// <summary>
        /// For methodName "Load", stage "open" and an InvalidOperationException "x" wrapping an
        /// IOException "y", the result is "x [System.InvalidOperationException]\r\ninner1: y
        /// [System.IO.IOException] &lt;&lt;Load;open&gt;&gt;". Chains deeper than five levels are
        /// cut off. innerExceptionText is left unchanged here.
        /// </summary>
        protected void StoreExceptionDetails(string methodName, string stage, Exception ex)
        {
            string exceptionMessage = "";
            int totalInnerLevels = 0;
            Exception innerException = ex;
            exceptionMessage = ex.Message + " [" + ex.GetType().ToString() + "]";
            while (totalInnerLevels < 5 && innerException.InnerException != null)
            {
                totalInnerLevels++;
                exceptionMessage += "\r\ninner" + totalInnerLevels.ToString() + ": ";
                exceptionMessage += innerException.InnerException.Message + " [" + innerException.InnerException.GetType().ToString() + "]";
                innerException = innerException.InnerException;
            }
            this.fullExceptionText = exceptionMessage + " <<" + methodName + ";" + stage + ">>";
        }
        public string ErrorMessage
        {
            get { return this.fullExceptionText; }
        }
        public string InnerErrorMessage
        {
            get { return this.innerExceptionText; }
        }
        public void ClearErrorMessage()
        {
            this.fullExceptionText = "";
            this.innerExceptionText = "";
        }
        /// <summary>
        /// Only fullExceptionText is checked, so text held solely in innerExceptionText does not
        /// count as an error.
        /// </summary>
        public bool ErrorOccurred()
        {
            return this.fullExceptionText != "";
        }
        public string DebugMessage
        {
            // The name comes from the runtime type, so each derived plugin prefixes its own class
            // name.
            get { return this.GetType().Name + ": " + this.debugInfo; }
        }
        public void ClearDebugMessage()
        {
            this.debugInfo = "";
        }
    }
}
