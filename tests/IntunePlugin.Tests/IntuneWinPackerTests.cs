/*
 * Packs a small folder into a .intunewin, extracts it again and checks the result by hand. The
 * MAC, the AES decryption, the content size and digest, and the zip entries must all agree with
 * the encryption info the package reports.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using IntunePlugin.Lob.Intunewin.Extractor;
using IntuneWinConverter;
using Xunit;

namespace IntunePlugin.Tests
{
    public class IntuneWinPackerTests
    {
        [Fact]
        public void PackageReadsBackWithVerifiableEncryptionInfo()
        {
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            File.WriteAllText(Path.Combine(source, "setup.exe"), "installer");
            // A nested file checks that subfolders are packed with their relative paths.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(source, "data")).FullName, "readme.txt"), "data");
            var output = Directory.CreateDirectory(Path.Combine(root, "output")).FullName;
            var extract = Directory.CreateDirectory(Path.Combine(root, "extract")).FullName;

            var package = new IntuneWinExtractor().GetIntunePackageInfo(IntuneWinPacker.CreatePackage(source, "setup.exe", output), extract);

            var info = package.IntuneApplicationInfo;
            Assert.Equal(new[] { "setup.exe", "IntunePackage.intunewin" }, new[] { info.SetupFile, info.FileName });
            Assert.Contains("\"fileEncryptionInfo\":{\"encryptionKey\":", package.FileEncryptionInfoJson);
            var encrypted = File.ReadAllBytes(package.IntuneWinFilePath);
            var keys = info.FileEncryptionInfo;
            // The encrypted file starts with its 32-byte HMAC-SHA256, computed over everything
            // after it, so recomputing the MAC and reading those first bytes must both give the
            // same value.
            using (var hmac = new HMACSHA256(Convert.FromBase64String(keys.MacKey)))
            {
                Assert.Equal(keys.Mac, Convert.ToBase64String(hmac.ComputeHash(encrypted, 32, encrypted.Length - 32)));
                Assert.Equal(keys.Mac, Convert.ToBase64String(encrypted, 0, 32));
            }

            byte[] plain;
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(Convert.FromBase64String(keys.EncryptionKey), Convert.FromBase64String(keys.InitializationVector)))
            {
                // Decryption starts at byte 48, skipping the 32-byte MAC and the 16 bytes after
                // it, and uses the key info's initialization vector with the default Aes settings.
                plain = decryptor.TransformFinalBlock(encrypted, 48, encrypted.Length - 48);
            }

            Assert.Equal(info.UnencryptedContentSize, plain.Length);
            using (var sha256 = SHA256.Create())
            {
                // The digest covers the decrypted zip, not the encrypted file.
                Assert.Equal(keys.FileDigest, Convert.ToBase64String(sha256.ComputeHash(plain)));
            }

            using (var zip = new ZipArchive(new MemoryStream(plain)))
            {
                Assert.Equal(new[] { "data/readme.txt", "setup.exe" }, zip.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n));
            }

            // Cleanup runs only when every assertion passed.
            Directory.Delete(root, true);
        }
    }
}
