/*
 * Groups the file path, extracted folder, encryption-info JSON and application info of one
 * package; it holds data only.
 */
using IntunePlugin.Lob.Intunewin.Extractor;

namespace IntunePlugin.Lob.Win32.Extractor
{
    public class IntuneWinPackage
    {
        public string IntuneWinFilePath { get; set; }

        public string IntuneWinExtractedPath { get; set; }

        public string FileEncryptionInfoJson { get; set; }

        public ApplicationInfo IntuneApplicationInfo { get; set; }
    }
}
