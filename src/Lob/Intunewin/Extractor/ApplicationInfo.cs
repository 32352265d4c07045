/*
 * Maps the XML description of a packaged app onto properties, with element names fixed by the
 * attributes; ToCreate reads SetupFile from it to fill the Graph setup file path.
 */
using System.Xml.Serialization;

namespace IntunePlugin.Lob.Intunewin.Extractor
{
    public class ApplicationInfo
    {
        [XmlElement("Name")] public string DisplayName { get; set; }

        [XmlElement("UnencryptedContentSize")] public long UnencryptedContentSize { get; set; }

        [XmlElement("FileName")] public string FileName { get; set; }
        [XmlElement("SetupFile")] public string SetupFile { get; set; }

        [XmlElement("EncryptionInfo")] public EncryptionInfo FileEncryptionInfo { get; set; }

        [XmlElement("MsiInfo")] public MsiInfo MsiFileInfo { get; set; }
    }
}
