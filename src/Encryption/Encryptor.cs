/*
 * Encrypts a string under a passphrase and reverses it. Encrypt draws a fresh 32-byte salt and a
 * 32-byte IV, derives a 32-byte key from the passphrase and salt with Rfc2898DeriveBytes, runs
 * Rijndael in CBC mode with PKCS7 padding and a 256-bit block, and returns Base64 of salt, IV and
 * ciphertext joined in that order. Decrypt splits that layout at the same offsets and derives the
 * key again, so both sides must share the passphrase and these constants.
 */
namespace IntunePlugin.Encryption
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    public static class Encryptor
    {
        /// <summary>
        /// Serves as both the key size and the block size in bits; divided by 8 it gives the
        /// 32-byte length of the salt, IV and key. Changing it makes strings encrypted earlier
        /// undecryptable.
        /// </summary>
        private const int Keysize = 256;

        /// <summary>
        /// Must be the same in Encrypt and Decrypt, because a different count derives a different
        /// key from the same salt.
        /// </summary>
        private const int DerivationIterations = 1000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            // Null or empty input returns empty without a salt or IV, and Decrypt maps empty back
            // to empty, so blank text round-trips.
            if (string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }

            byte[] saltBuffer = Generate256BitsOfRandomEntropy();
            byte[] ivBuffer = Generate256BitsOfRandomEntropy();
            byte[] plainTextBuffer = Encoding.UTF8.GetBytes(plainText);
            using (var bytePassword = new Rfc2898DeriveBytes(passPhrase, saltBuffer, DerivationIterations))
            {
                byte[] keyBuffer = bytePassword.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    // The IV length must equal this block size, which is why 32 random bytes are
                    // generated for it rather than 16.
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBuffer, ivBuffer))
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor,
                                CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBuffer, 0, plainTextBuffer.Length);
                                // Writes the padded final block before the memory stream is read;
                                // without it the last block would be missing from the output.
                                cryptoStream.FlushFinalBlock();
                                // For example, 5 UTF-8 bytes pad to one 32-byte block, giving 32
                                // salt + 32 IV + 32 ciphertext = 96 bytes, which Base64 encodes as
                                // 128 characters.
                                byte[] cipherTextBuffer =
                                    saltBuffer.Concat(ivBuffer).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBuffer);
                            }
                        }
                    }
                }
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return "";
            }

            byte[] cipherTextBuffer = Convert.FromBase64String(cipherText);
            byte[] saltStringBuffer = cipherTextBuffer.Take(Keysize / 8).ToArray();
            byte[] ivStringBuffer = cipherTextBuffer.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            byte[] cipherTextBytes = cipherTextBuffer.Skip((Keysize / 8) * 2).Take(cipherTextBuffer.Length - ((Keysize / 8) * 2)).ToArray();
            using (var bytePassword = new Rfc2898DeriveBytes(passPhrase, saltStringBuffer, DerivationIterations))
            {
                byte[] keyBuffer = bytePassword.GetBytes(Keysize / 8);
                using (var symmetricKey = new RijndaelManaged())
                {
                    symmetricKey.BlockSize = Keysize;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBuffer, ivStringBuffer))
                    {
                        using (MemoryStream memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor,
                                CryptoStreamMode.Read))
                            {
                                // Padded plaintext is never longer than the ciphertext, so a
                                // buffer of that length suffices, and decryptedByteCount trims off
                                // the unused tail.
                                byte[] plainTextBuffer = new byte[cipherTextBytes.Length];
                                int decryptedByteCount = cryptoStream.Read(plainTextBuffer, 0, plainTextBuffer.Length);
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Encoding.UTF8.GetString(plainTextBuffer, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        private static byte[] Generate256BitsOfRandomEntropy()
        {
            byte[] randomBytes = new byte[Keysize / 8];
            using (var provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(randomBytes);
            }

            return randomBytes;
        }
    }
}
