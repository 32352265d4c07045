/*
 * Carries a package's encryption details, read from XML through the XmlElement names and written
 * to JSON under camelCase names, so one object moves the values from the package description into
 * JSON.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace IntunePlugin.Lob.Intunewin.Extractor
{
    /// <summary>
    /// The XML and JSON name sets are independent: renaming one changes only what is read, and
    /// renaming the other changes only what is written.
    /// </summary>
    [XmlType("EncryptionInfo")]
    [JsonObject(Title = "fileEncryptionInfo")]
    public class EncryptionInfo
    {
        [XmlElement("EncryptionKey")]
        [JsonProperty("encryptionKey")]
        public string EncryptionKey { get; set; }

        [XmlElement("MacKey")]
        [JsonProperty("macKey")]
        public string MacKey { get; set; }

        [XmlElement("InitializationVector")]
        [JsonProperty("initializationVector")]
        public string InitializationVector { get; set; }

        [XmlElement("Mac")]
        [JsonProperty("mac")]
        public string Mac { get; set; }

        [XmlElement("ProfileIdentifier")]
        [JsonProperty("profileIdentifier")]
        public string ProfileIdentifier { get; set; }

        [XmlElement("FileDigest")]
        [JsonProperty("fileDigest")]
        public string FileDigest { get; set; }

        [XmlElement("FileDigestAlgorithm")]
        [JsonProperty("fileDigestAlgorithm")]
        public string FileDigestAlgorithm { get; set; }
    }
}
