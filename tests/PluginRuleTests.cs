/*
 * Checks the error rules that the job tests depend on, using un-started plug-ins. A subclass
 * exposes the protected StoreExceptionDetails, and the tests check the message format it builds
 * from a chain of seven exceptions. Further tests check how setConnectionException fills the
 * connection and inner texts, and that both clear calls reset ErrorOccurred.
 */
using System;
using Calsavio.SqlMatcher.Plugin;
using Xunit;

namespace CalsavioSqlMatcherPlugin.Tests
{
    /// <summary>
    /// The error rules that the jobs rest on, through a subclass where the members are protected.
    /// </summary>
    public class PluginRuleTests
    {
        /// <summary>
        /// Exists only to reach StoreExceptionDetails, which is protected.
        /// </summary>
        private class TestPlugin : Sql2005ScripterPlugin
        {
            public void Store(string methodName, string stage, Exception ex)
            {
                StoreExceptionDetails(methodName, stage, ex);
            }
        }

        [Fact]
        public void StoreExceptionDetailsKeepsFiveInnerCausesAndTheTail()
        {
            Exception ex = new Exception("cause7");
            // Wraps from cause6 down to cause1, so the outermost exception is cause1 and the
            // deepest is cause7.
            for (int i = 6; i >= 1; i--)
            {
                ex = new Exception("cause" + i, ex);
            }
            TestPlugin plugin = new TestPlugin();
            plugin.Store("Method", "Stage", ex);
            // Each cause is written as "message [type]", and causes after the first follow on
            // "\r\ninnerN: " lines.
            Assert.StartsWith("cause1 [System.Exception]\r\ninner1: cause2", plugin.ErrorMessage);
            Assert.Contains("\r\ninner5: cause6 [System.Exception]", plugin.ErrorMessage);
            // Only inner1 to inner5 (cause2 to cause6) are kept, so cause7 gets no inner6 line.
            Assert.DoesNotContain("inner6", plugin.ErrorMessage);
            Assert.EndsWith(" <<Method;Stage>>", plugin.ErrorMessage);
        }

        [Fact]
        public void SetConnectionExceptionWithAndWithoutInner()
        {
            TestPlugin plugin = new TestPlugin();
            // The outer message goes to ErrorMessage and the connection text, and the inner
            // message goes to both inner texts.
            plugin.setConnectionException(new Exception("outer", new Exception("inner")));
            Assert.Equal("outer", plugin.ErrorMessage);
            Assert.Equal("outer", plugin.GetConnectionExceptionText());
            Assert.Equal("inner", plugin.InnerErrorMessage);
            Assert.Equal("inner", plugin.GetConnectionInnerExceptionText());

            plugin.setConnectionException(new Exception("alone"));
            Assert.Equal("alone", plugin.GetConnectionExceptionText());
            // With no inner exception, both inner texts become "".
            Assert.Equal("", plugin.InnerErrorMessage);
            Assert.Equal("", plugin.GetConnectionInnerExceptionText());
        }

        [Fact]
        public void ClearingResetsErrorOccurred()
        {
            TestPlugin plugin = new TestPlugin();
            plugin.setConnectionException(new Exception("outer", new Exception("inner")));
            plugin.ClearErrorMessage();
            Assert.False(plugin.ErrorOccurred());
            Assert.Equal("", plugin.InnerErrorMessage);

            plugin.setConnectionException(new Exception("outer", new Exception("inner")));
            // ClearExceptionText also clears the error state, not just the connection texts.
            plugin.ClearExceptionText();
            Assert.False(plugin.ErrorOccurred());
            Assert.Equal("", plugin.GetConnectionExceptionText());
            Assert.Equal("", plugin.GetConnectionInnerExceptionText());
        }
    }
}
