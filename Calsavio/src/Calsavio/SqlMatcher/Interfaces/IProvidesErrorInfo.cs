using System;

namespace Calsavio.SqlMatcher.Interfaces
{
    /// <summary>
    /// Lets the host read and clear the error text that a plugin keeps after each call.
    /// </summary>
    public interface IProvidesErrorInfo
    {
        string ErrorMessage { get; }
        string InnerErrorMessage { get; }
        void ClearErrorMessage();
        bool ErrorOccurred();
    }
}
