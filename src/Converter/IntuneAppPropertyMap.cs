/*
 * String-to-string property map whose lookup returns null for a missing key instead of throwing.
 */
using System.Collections.Generic;

namespace IntunePlugin.Converter
{
    public class IntuneAppPropertyMap : Dictionary<string, string>
    {
        internal string GetPropertyValue(string key)
        {
            TryGetValue(key, out var value);
            return value;
        }
    }
}
