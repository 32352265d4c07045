/*
 * Pairs the integer array from "csidls" with the "path_data" string, as one entry of
 * SvmData.PackagePaths.
 */
namespace IntunePlugin.Converter
{
    using Newtonsoft.Json;

    public class PackagePath
    {
        [JsonProperty("csidls")]
        public int[] Csidls { get; set; }

        [JsonProperty("path_data")]
        public string FilePath { get; set; }
    }
}
