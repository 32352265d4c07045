namespace IntunePlugin.Converter
{
    using System;
    using System.Collections.Generic;

    internal static class DictionaryExtensions
    {
        internal static string GetValueFromKey<T>(this Dictionary<T, string> dictionary, T key)
        {
            try
            {
                bool success = dictionary.TryGetValue(key, out string value);
                return success ? value : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
