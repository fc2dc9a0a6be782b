/*
 * Tests cover SecurityHelper's key agreement and its encrypted zip round trip for a folder. Two
 * generated key pairs derive a shared 32-byte key from each other's exported public keys, and that
 * key drives EncryptZip and DecryptZipStream. NewFolder gives this and the other test classes a
 * unique empty temporary folder.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Alnotor.Connectivity.MedusaCloud.Security;
using Xunit;

namespace MedusaCloud.Tests
{
    public class SecurityHelperTests
    {
        [Fact]
        public void KeysMadeOnTwoSidesAgreeOnOneKey()
        {
            var server = SecurityHelper.ECCGenKey(256);
            var device = SecurityHelper.ECCGenKey(256);

            // Each side combines the other's public text with its own key; both must yield the
            // same 32 bytes, while a third key pair gives a different result.
            var onServer = SecurityHelper.ECCAgreementFromText(device.ExportPublic(), server);
            var onDevice = SecurityHelper.ECCAgreementFromText(server.ExportPublic(), device);

            Assert.Equal(32, onServer.Length);
            Assert.Equal(onServer, onDevice);
            Assert.NotEqual(onServer, SecurityHelper.ECCAgreementFromText(SecurityHelper.ECCGenKey(256).ExportPublic(), server));
        }

        [Fact]
        public void EncryptedFolderComesBackFileForFile()
        {
            var key = SecurityHelper.ECCAgreementFromText(SecurityHelper.ECCGenKey(256).ExportPublic(), SecurityHelper.ECCGenKey(256));
            var source = NewFolder();
            File.WriteAllText(Path.Combine(source, "a.xml"), "<a/>");
            // Values wrap every 256, so byte 300 holds 44 and any reordering shows in the
            // comparison.
            File.WriteAllBytes(Path.Combine(source, "b.db"), Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
            var encrypted = new MemoryStream();
            SecurityHelper.EncryptZip(source, key, encrypted);
            var target = NewFolder();
            var before = 0;

            // The callback only counts calls; the test expects two, matching the two files, and
            // each written file must equal its source byte for byte.
            var written = SecurityHelper.DecryptZipStream(new MemoryStream(encrypted.ToArray()), target, key, p => before++);

            Assert.Equal(new[] { "a.xml", "b.db" }, written.Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(2, before);
            foreach (var file in written)
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, Path.GetFileName(file))), File.ReadAllBytes(file));
        }

        [Fact]
        public void WrongKeyFails()
        {
            var source = NewFolder();
            File.WriteAllText(Path.Combine(source, "a.xml"), "<a/>");
            var encrypted = new MemoryStream();
            SecurityHelper.EncryptZip(source, new byte[32], encrypted);
            // A different 32-byte key must fail, with any exception for the zip path and
            // CryptographicException for plain byte arrays.
            var wrong = Enumerable.Repeat((byte)1, 32).ToArray();

            Assert.ThrowsAny<System.Exception>(() => SecurityHelper.DecryptZipStream(new MemoryStream(encrypted.ToArray()), NewFolder(), wrong));
            Assert.Throws<CryptographicException>(() => SecurityHelper.DecryptBytes(SecurityHelper.EncryptBytes(new byte[40], new byte[32]), wrong));
        }

        public static string NewFolder()
        {
            // Folders are named with GetRandomFileName under the temp directory and are not
            // removed afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }
    }
}
