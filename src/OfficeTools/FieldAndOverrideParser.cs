using System.Text.RegularExpressions;
using Talrotro.OfficeTools.Function.Metadata;

namespace Talrotro.OfficeTools.DataModel
{
    /// <summary>
    /// Tells a field from an override KEY=VALUE among the items of a field argument.
    /// </summary>
    public class FieldAndOverrideParser
    {
        private static readonly Regex KEY = new Regex(@"^[A-Za-z][A-Za-z0-9_]*$");

        /// <summary>
        /// True with the key and value for an override; false for a field. A key that is not a
        /// letter followed by letters, digits or underscores throws InvalidStandardKeyException.
        /// </summary>
        public bool TryParseOverride(string item, out string key, out string value)
        {
            int equals = item.IndexOf('=');
            key = equals < 0 ? null : item.Substring(0, equals).Trim();
            value = equals < 0 ? null : item.Substring(equals + 1).Trim();
            if (key != null && !KEY.IsMatch(key))
            {
                throw new FunctionMetadata.InvalidStandardKeyException("'" + key + "' is not a valid override key.");
            }
            return key != null;
        }
    }
}
