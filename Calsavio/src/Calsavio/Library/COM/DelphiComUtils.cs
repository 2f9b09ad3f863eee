using System;

namespace Calsavio.Library.COM
{
    /// <summary>
    /// Helpers for parameters that arrive from a COM caller.
    /// </summary>
    public static class DelphiComUtils
    {
        /// <summary>
        /// A COM caller hands an empty string over as null; this gives "" for null and the text
        /// unchanged otherwise.
        /// </summary>
        public static string DecodeStringParam(string param)
        {
            if (param == null)
            {
                return "";
            }
            return param;
        }
    }
}
