using System;

namespace Calsavio.SqlMatcher.Interfaces
{
    /// <summary>
    /// Lets the host read and clear the debug trail that a plugin keeps after each call.
    /// </summary>
    public interface IProvidesDebugInfo
    {
        string DebugMessage { get; }
        void ClearDebugMessage();
    }
}
