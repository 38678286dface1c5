// Stand-in for the string table that an obfuscator put into the original build. Resources.cs
// asks it for resource names by number; here each name is the number itself, and
// Properties/Resources.resx keeps each resource under its number.
using System.Globalization;

namespace StringLookup
{
    internal static class StringCatalog
    {
        public static string Get(int index)
        {
            return index.ToString(CultureInfo.InvariantCulture);
        }
    }
}
