/*
 * Deserializes JSON into typed objects and swallows every failure: GetJsonData yields default(T)
 * and GetSvmData falls back to an empty SvmData.
 */
namespace IntunePlugin.Converter
{
    using System;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class JsonHelper
    {
        internal static T GetJsonData<T>(string packageJson, string jsonNode = "")
        {
            try
            {
                if (string.IsNullOrEmpty(jsonNode))
                {
                    return JsonConvert.DeserializeObject<T>(packageJson);
                }

                // A missing node makes GetValue return null, and the exception from calling
                // ToObject on it is caught below, so an absent node also gives default(T).
                return JObject.Parse(packageJson).GetValue(jsonNode).ToObject<T>();
            }
            catch (Exception)
            {
                return default;
            }
        }

        internal static SvmData GetSvmData(string svmJson)
        {
            try
            {
                // The null-coalesce covers input "null"; a field that fails to convert anywhere in
                // the JSON also ends here as an empty SvmData.
                return JsonHelper.GetJsonData<SvmData>(svmJson) ?? new SvmData();
            }
            catch (Exception)
            {
                return new SvmData();
            }
        }
    }
}
