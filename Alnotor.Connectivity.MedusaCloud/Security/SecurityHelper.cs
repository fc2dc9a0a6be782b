using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace Alnotor.Connectivity.MedusaCloud.Security
{
    /// <summary>
    /// Keys and encryption of the exchange: EC keys as PEM text, an ECDH agreement hashed with
    /// SHA-256 into an AES key, and AES data with its random IV written before the cipher text.
    /// Files travel as a zip that is encrypted as a whole.
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>A new EC private key on the NIST curve of that size (256 gives P-256), as PEM.</summary>
        public static string ECCGenKey(int bits)
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-" + bits), new SecureRandom()));
            return ToPem(generator.GenerateKeyPair());
        }

        /// <summary>The public key of a PEM private key, as PEM.</summary>
        public static string ExportPublic(this string privatePem)
        {
            return ToPem(((AsymmetricCipherKeyPair)ReadPem(privatePem)).Public);
        }

        /// <summary>The 32-byte key both sides get from their own private key and the other's public key.</summary>
        public static byte[] ECCAgreementFromText(string publicPem, string privatePem)
        {
            var agreement = new ECDHBasicAgreement();
            agreement.Init(((AsymmetricCipherKeyPair)ReadPem(privatePem)).Private);
            var secret = agreement.CalculateAgreement((ECPublicKeyParameters)ReadPem(publicPem));
            using (var sha = SHA256.Create())
                return sha.ComputeHash(BigIntegers.AsUnsignedByteArray(agreement.GetFieldSize(), secret));
        }

        public static byte[] EncryptBytes(byte[] data, byte[] key)
        {
            using (var output = new MemoryStream())
            {
                using (var cipher = Encryptor(output, key))
                    cipher.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        public static byte[] DecryptBytes(byte[] data, byte[] key)
        {
            using (var cipher = Decryptor(new MemoryStream(data), key))
            using (var output = new MemoryStream())
            {
                cipher.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>Zips the files of the folder and writes the zip encrypted to output.</summary>
        public static void EncryptZip(string folder, byte[] key, Stream output)
        {
            using (var cipher = Encryptor(output, key))
            using (var zip = new ZipOutputStream(cipher) { IsStreamOwner = false })
            {
                foreach (var file in Directory.GetFiles(folder))
                {
                    zip.PutNextEntry(new ZipEntry(Path.GetFileName(file)));
                    using (var source = File.OpenRead(file))
                        source.CopyTo(zip);
                    zip.CloseEntry();
                }
            }
        }

        /// <summary>Writes an existing zip file encrypted to output.</summary>
        public static void EncryptFile(string zipFile, Stream output, byte[] key)
        {
            using (var cipher = Encryptor(output, key))
            using (var source = File.OpenRead(zipFile))
                source.CopyTo(cipher);
        }

        /// <summary>
        /// Decrypts the zip that EncryptZip wrote and unpacks its files into folder, calling
        /// beforeWrite and afterWrite with each file's path. Returns the paths written.
        /// </summary>
        public static List<string> DecryptZipStream(Stream input, string folder, byte[] key, Action<string> beforeWrite = null, Action<string> afterWrite = null)
        {
            var written = new List<string>();
            Directory.CreateDirectory(folder);
            using (var cipher = Decryptor(input, key))
            {
                var zip = new ZipInputStream(cipher) { IsStreamOwner = false };
                ZipEntry entry;
                while ((entry = zip.GetNextEntry()) != null)
                {
                    if (!entry.IsFile)
                        continue;
                    var path = Path.Combine(folder, Path.GetFileName(entry.Name));
                    beforeWrite?.Invoke(path);
                    using (var file = File.Create(path))
                        zip.CopyTo(file);
                    afterWrite?.Invoke(path);
                    written.Add(path);
                }
                // Reading to the end checks the padding of the last block.
                cipher.CopyTo(Stream.Null);
            }
            return written;
        }

        public static List<string> DecryptZipFile(this string file, string folder, byte[] key)
        {
            using (var input = File.OpenRead(file))
                return DecryptZipStream(input, folder, key);
        }

        private static Stream Encryptor(Stream output, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                output.Write(aes.IV, 0, aes.IV.Length);
                return new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, true);
            }
        }

        private static Stream Decryptor(Stream input, byte[] key)
        {
            var iv = new byte[16];
            for (int read = 0, n; read < iv.Length; read += n)
                if ((n = input.Read(iv, read, iv.Length - read)) == 0)
                    throw new CryptographicException("No IV in the encrypted data");
            using (var aes = Aes.Create())
                return new CryptoStream(input, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read, true);
        }

        private static string ToPem(object key)
        {
            using (var text = new StringWriter())
            {
                var writer = new PemWriter(text);
                writer.WriteObject(key);
                writer.Writer.Flush();
                return text.ToString();
            }
        }

        private static object ReadPem(string pem)
        {
            return new PemReader(new StringReader(pem)).ReadObject();
        }
    }
}
