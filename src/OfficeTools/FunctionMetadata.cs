using System;
using System.Collections.Generic;

namespace Talrotro.OfficeTools.Function.Metadata
{
    /// <summary>
    /// The legacy functions and the new functions that replace them.
    /// </summary>
    public class FunctionMetadata
    {
        /// <summary>The first argument that makes an RTD call a legacy one.</summary>
        public const string RTD_SERVER = "talrotro.rtd";

        /// <summary>The DDE link BLP|topic!'security,field' is keyed with its bar.</summary>
        public const string DDE_LINK = "BLP|";

        private static readonly Dictionary<string, string> NEW_NAMES = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BLP", "BDP" }, { "BLPH", "BDH" }, { "BLPSH", "BDS" }, { "BLPSH2", "BDS" }, { DDE_LINK, "BQUOTE" },
            { "BLPI", "BDIB" }, { "BLPIA", "BDIBA" }, { "BLPIB", "BDIBB" }, { "BLPIT", "BDIBT" }, { "BLPB", "BDIT" },
            { "BLPTODAY", "BTODAY" }, { "BLPNOW", "BNOW" }, { "RTD", "BDP" }
        };

        /// <summary>
        /// The new function for a legacy name in any case; null for a name that is no legacy one.
        /// A name holding BLP that is not in the table throws InvalidStandardKeyException.
        /// </summary>
        public static string NewName(string legacyName)
        {
            string newName;
            if (NEW_NAMES.TryGetValue(legacyName, out newName))
            {
                return newName;
            }
            if (legacyName.IndexOf("BLP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new InvalidStandardKeyException("'" + legacyName + "' is not a known legacy function.");
            }
            return null;
        }

        /// <summary>A function name or override key that is not a known or valid one.</summary>
        public class InvalidStandardKeyException : Exception
        {
            public InvalidStandardKeyException(string message) : base(message)
            {
            }
        }
    }
}
