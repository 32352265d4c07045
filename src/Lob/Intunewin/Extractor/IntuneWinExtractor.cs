/*
 * Unpacks a zipped .intunewin package to find its inner encrypted payload and the metadata in
 * Detection.xml. The source file is copied into extractPath, and the zip is extracted into
 * Constants.ExtractDirectory inside that same folder. The first .intunewin file and the first
 * Detection.xml found anywhere under the extraction folder are used. The XML is deserialized into
 * ApplicationInfo, and its encryption info is stored again as JSON. Any failure is logged and
 * rethrown as a general exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;
using static Welrotec.PatchPublisher.Logging.Logging;

namespace IntunePlugin.Lob.Intunewin.Extractor
{
    public class IntuneWinExtractor
    {
        public IntuneWinPackage GetIntunePackageInfo(string sourcePackagePath, string extractPath)
        {
            IntuneWinPackage intuneWinPackage = new IntuneWinPackage();
            try
            {
                // File.Copy does not overwrite, so a file with the same name already in
                // extractPath makes it throw.
                extractPath = Path.Combine(extractPath, Path.GetFileName(sourcePackagePath));
                File.Copy(sourcePackagePath, extractPath);

                intuneWinPackage.IntuneWinExtractedPath = Path.Combine(Path.GetDirectoryName(extractPath), Constants.ExtractDirectory);
                // Extraction reads the original source path, not the copy. ExtractToDirectory
                // throws if an extracted file already exists.
                ZipFile.ExtractToDirectory(sourcePackagePath, intuneWinPackage.IntuneWinExtractedPath);

                // FirstOrDefault leaves IntuneWinFilePath null when no .intunewin file is found.
                // That case does not throw.
                intuneWinPackage.IntuneWinFilePath = Directory.GetFiles(intuneWinPackage.IntuneWinExtractedPath, "*.intunewin", SearchOption.AllDirectories).FirstOrDefault();
                // If Detection.xml is missing, the path is null and the StreamReader constructor
                // throws, which ends in the catch below.
                var detectionXmlFile = Directory.GetFiles(intuneWinPackage.IntuneWinExtractedPath, "Detection.xml", SearchOption.AllDirectories).FirstOrDefault();
                ApplicationInfo applicationInfo;
                using (StreamReader stream = new StreamReader(detectionXmlFile))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ApplicationInfo));
                    applicationInfo = (ApplicationInfo)xmlSerializer.Deserialize(stream);
                    stream.Close();
                }

                // The anonymous wrapper produces a JSON object whose only property is
                // "fileEncryptionInfo".
                intuneWinPackage.FileEncryptionInfoJson = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    fileEncryptionInfo = applicationInfo.FileEncryptionInfo
                });
                intuneWinPackage.IntuneApplicationInfo = applicationInfo;
            }
            catch (Exception ex)
            {
                // The full exception is logged here because the rethrown exception carries only a
                // message and no inner exception.
                Logger.Error($"Failed to extract the intune win package.{ex}");
                throw new Exception("Failed to extract the intune win package.");
            }
            return intuneWinPackage;
        }
    }
}
