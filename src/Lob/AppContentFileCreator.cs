/*
 * Turns a package that has already been unpacked into the Graph content-file entry announcing its
 * upload. The name and plain size come from the package's application info, the encrypted size
 * from the length of the .intunewin file on disk when called, and the entry is never marked as a
 * dependency.
 */
using System.IO;
using IntunePlugin.Lob.Intunewin.Extractor;
using Microsoft.Graph;

namespace IntunePlugin.Lob
{
    /// <summary>
    /// Builds the content file entry of an application from its .intunewin package.
    /// </summary>
    public static class AppContentFileCreator
    {
        public static MobileAppContentFileContext GetMobileAppContentFile(MobileLobApp application, IntuneWinPackage package)
        {
            return new MobileAppContentFileContext
            {
                MobileAppContentFile = new MobileAppContentFile
                {
                    Name = package.IntuneApplicationInfo.FileName,
                    Size = package.IntuneApplicationInfo.UnencryptedContentSize,
                    SizeEncrypted = new FileInfo(package.IntuneWinFilePath).Length,
                    IsDependency = false
                }
            };
        }
    }

    /// <summary>
    /// Carrier for the content file entry built above.
    /// </summary>
    public class MobileAppContentFileContext
    {
        public MobileAppContentFile MobileAppContentFile { get; set; }
    }
}
