/*
 * Builds a .intunewin package from a folder. The folder is zipped into a temporary work folder
 * inside outputFolder, and Encrypt turns that zip into the content file: a 32-byte MAC slot, the
 * 16-byte AES IV, then the ciphertext, with an HMAC-SHA256 over IV and ciphertext written into the
 * slot. CreatePackage then writes the outer zip with two entries: the encrypted content, and
 * Detection.xml, which serializes ApplicationInfo with the random keys, IV, MAC and plain-zip
 * digest that Encrypt returns. The work folder is deleted whether or not packing succeeds, so only
 * the outer package stays in outputFolder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using IntunePlugin.Lob.Intunewin.Extractor;

namespace IntuneWinConverter
{
    /// <summary>
    /// Packs a source folder into a .intunewin file: the folder's zip, encrypted with AES-256-CBC and signed
    /// with HMAC-SHA256, beside a Detection.xml holding the application and encryption information.
    /// </summary>
    public static class IntuneWinPacker
    {
        /// <summary>
        /// One constant serves as the work file name, the entry name under Contents and the
        /// FileName in the metadata, so these three always agree.
        /// </summary>
        public const string ContentFileName = "IntunePackage.intunewin";

        public static string CreatePackage(string sourceFolder, string setupFile, string outputFolder)
        {
            // The random subfolder keeps the temporary zip and content file apart from anything
            // already in outputFolder. Directory.CreateDirectory also creates outputFolder if it
            // is absent.
            var workFolder = Directory.CreateDirectory(Path.Combine(outputFolder, Path.GetRandomFileName())).FullName;
            try
            {
                var zipFile = Path.Combine(workFolder, "IntunePackage.zip");
                // With includeBaseDirectory false, the zip entries are relative to the contents of
                // sourceFolder, not nested under the folder's own name.
                ZipFile.CreateFromDirectory(sourceFolder, zipFile, CompressionLevel.Optimal, false);
                var contentFile = Path.Combine(workFolder, ContentFileName);
                // Members are set in textual order, so the size is read from the plain zip before
                // Encrypt writes the content file. UnencryptedContentSize is therefore the zip's
                // size, not the encrypted size.
                var applicationInfo = new ApplicationInfo
                {
                    DisplayName = setupFile,
                    UnencryptedContentSize = new FileInfo(zipFile).Length,
                    FileName = ContentFileName,
                    SetupFile = setupFile,
                    FileEncryptionInfo = Encrypt(zipFile, contentFile)
                };

                // The package is named after the setup file without its extension, so "setup.exe"
                // gives "setup.intunewin". ZipArchiveMode.Create refuses an existing file, so a
                // package already there makes this throw, and the finally block still runs.
                var packageFile = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(setupFile) + ".intunewin");
                using (var package = ZipFile.Open(packageFile, ZipArchiveMode.Create))
                {
                    package.CreateEntryFromFile(contentFile, "IntuneWinPackage/Contents/" + ContentFileName, CompressionLevel.NoCompression);
                    using (var detection = package.CreateEntry("IntuneWinPackage/Metadata/Detection.xml").Open())
                    {
                        new XmlSerializer(typeof(ApplicationInfo)).Serialize(detection, applicationInfo);
                    }
                }

                return packageFile;
            }
            finally
            {
                // Deletes recursively, after the package's using block has closed every file
                // handle.
                Directory.Delete(workFolder, true);
            }
        }

        /// <summary>
        /// Takes fresh random keys on every call, so packing the same zip twice gives different
        /// ciphertext, keys and MAC. Only the returned EncryptionInfo lets the content be
        /// decrypted.
        /// </summary>
        private static EncryptionInfo Encrypt(string plainFile, string encryptedFile)
        {
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(RandomBytes(32)))
            using (var sha256 = SHA256.Create())
            {
                // KeySize is set before Key is assigned. A 32-byte key matches 256 bits, and
                // GenerateIV gives one 16-byte AES block.
                aes.KeySize = 256;
                aes.Key = RandomBytes(32);
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                byte[] fileDigest;
                // ReadWrite access is needed because the file is read back to compute the MAC
                // after it is written.
                using (var output = new FileStream(encryptedFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    // Writes zeros as a placeholder the size of the MAC (256 bits, so 32 bytes).
                    // The real MAC overwrites them once the whole body exists.
                    output.Write(new byte[hmac.HashSize / 8], 0, hmac.HashSize / 8);
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var input = File.OpenRead(plainFile))
                    using (var encryptor = aes.CreateEncryptor())
                    using (var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write, true))
                    {
                        // The digest covers the plain zip. The stream is then rewound, so the same
                        // bytes are read again for encryption.
                        fileDigest = sha256.ComputeHash(input);
                        input.Position = 0;
                        input.CopyTo(cryptoStream);
                    }

                    // By here the CryptoStream has been disposed, which writes the final PKCS7
                    // block; its leaveOpen argument kept output open. The MAC covers everything
                    // after the slot. For example, a 1000-byte zip pads to 1008 bytes of
                    // ciphertext, so the file is 32+16+1008 = 1056 bytes, and 1024 of them are
                    // MACed.
                    output.Position = hmac.HashSize / 8;
                    var mac = hmac.ComputeHash(output);
                    // Rewinds to the start and overwrites the zero placeholder with the 32-byte
                    // MAC.
                    output.Position = 0;
                    output.Write(mac, 0, mac.Length);

                    // Every binary value is Base64 text. The profile and digest algorithm names
                    // are fixed strings.
                    return new EncryptionInfo
                    {
                        EncryptionKey = Convert.ToBase64String(aes.Key),
                        MacKey = Convert.ToBase64String(hmac.Key),
                        InitializationVector = Convert.ToBase64String(aes.IV),
                        Mac = Convert.ToBase64String(mac),
                        ProfileIdentifier = "ProfileVersion1",
                        FileDigest = Convert.ToBase64String(fileDigest),
                        FileDigestAlgorithm = "SHA256"
                    };
                }
            }
        }

        /// <summary>
        /// Uses the cryptographic random generator, because these bytes become the AES and HMAC
        /// keys.
        /// </summary>
        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return bytes;
        }
    }
}
