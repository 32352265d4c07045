/*
 * Looks up a value by key and returns an empty string on a missing key, a null key, a null
 * dictionary or any other exception, so callers cannot tell these cases from a stored empty value.
 */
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
                return dictionary.TryGetValue(key, out string value) ? value : string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
