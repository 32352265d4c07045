/*
 * XML serialization shape for an MsiInfo element, with each property bound to a child element of
 * the same name. String properties stay null when their element is absent, and bool properties
 * stay false.
 */
using System.Xml.Serialization;

namespace IntunePlugin.Lob.Intunewin.Extractor
{
    [XmlType("MsiInfo")]
    public class MsiInfo
    {
        /// <summary>
        /// Element names here must match the XML exactly. XmlSerializer matches names
        /// case-sensitively, so a differently cased element is ignored.
        /// </summary>
        [XmlElement("MsiProductCode")]
        public string MsiProductCode { get; set; }

        [XmlElement("MsiProductVersion")]
        public string MsiProductVersion { get; set; }

        [XmlElement("MsiPackageCode")]
        public string MsiPackageCode { get; set; }

        [XmlElement("MsiUpgradeCode")]
        public string MsiUpgradeCode { get; set; }

        [XmlElement("MsiExecutionContext")]
        public string MsiExecutionContext { get; set; }

        /// <summary>
        /// Bool elements are read as xsd:boolean, so only "true", "false", "1" or "0" deserialize.
        /// Any other text makes Deserialize throw.
        /// </summary>
        [XmlElement("MsiRequiresLogon")]
        public bool MsiRequiresLogon { get; set; }

        [XmlElement("MsiRequiresReboot")]
        public bool MsiRequiresReboot { get; set; }

        [XmlElement("MsiIsMachineInstall")]
        public bool MsiIsMachineInstall { get; set; }

        [XmlElement("MsiIsUserInstall")]
        public bool MsiIsUserInstall { get; set; }

        [XmlElement("MsiIncludesServices")]
        public bool MsiIncludesServices { get; set; }

        [XmlElement("MsiIncludesODBCDataSource")]
        public bool MsiIncludesODBCDataSource { get; set; }

        [XmlElement("MsiContainsSystemRegistryKeys")]
        public bool MsiContainsSystemRegistryKeys { get; set; }

        [XmlElement("MsiContainsSystemFolders")]
        public bool MsiContainsSystemFolders { get; set; }

        [XmlElement("MsiPublisher")]
        public string MsiPublisher { get; set; }
    }
}
