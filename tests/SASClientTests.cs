/*
 * Integration tests run SASClient against a live token service and storage emulator. They check
 * that link paths and expiry are issued and that a wrong secret is refused. They also check that
 * each upload form reads back unchanged, that an existing name cannot be overwritten, that
 * provider values are used, and that the machine id is read from the registry. Every blob gets a
 * fresh GUID name so runs never collide in the shared container.
 */
using Azure;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Ixlavio.Global.BlobSASClient.Tests
{
    /// <summary>
    /// Runs against Azurite and stubs/TokenService, as started by hosts.sh.
    /// </summary>
    public class SASClientTests
    {
        const string Container = "tests";
        const string Secret = "local-test-secret";
        /// <summary>
        /// Read once when the type initializes, and null if the variable is unset.
        /// </summary>
        static readonly string m_baseUrl = Environment.GetEnvironmentVariable("TOKEN_SERVICE_URL");

        class ConfigProvider : ISASClientConfigProvider
        {
            public string GetBaseUrl() => m_baseUrl;

            public string GetSharedSecret() => Secret;

            /// <summary>
            /// Differs from Container so the link path at the provider test proves the provider's
            /// value was used.
            /// </summary>
            public string GetBlobContainerName() => "provided";
        }

        static string NewName() => Guid.NewGuid() + ".bin";

        /// <summary>
        /// Copies the whole stream into memory so Assert.Equal can compare byte arrays.
        /// </summary>
        static byte[] Download(SASClient client, string blobName)
        {
            using (Stream s = client.DownloadData(blobName))
            using (var copy = new MemoryStream())
            {
                s.CopyTo(copy);
                return copy.ToArray();
            }
        }

        [Fact]
        public void GetSASAccess_GivesLinkToTheBlob_AndRefusesAWrongSecret()
        {
            string blobName = NewName();
            new SASClient(m_baseUrl, Container, Secret).GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);
            // The first path segment is the emulator's default account name, followed by container
            // and blob name.
            Assert.Equal("/devstoreaccount1/" + Container + "/" + blobName, new Uri(uri).AbsolutePath);
            Assert.True(validUntil > DateTimeOffset.UtcNow);

            var wrong = new SASClient(m_baseUrl, Container, "wrong");
            // A rejected secret surfaces as an AggregateException whose inner exception is an
            // HttpRequestException.
            var e = Assert.Throws<AggregateException>(() => wrong.GetSASAccess(blobName, out uri, out validUntil));
            Assert.IsType<HttpRequestException>(e.InnerException);
        }

        [Fact]
        public void UploadData_EachForm_ReadsBackWithDownloadData()
        {
            var client = new SASClient(m_baseUrl, Container, Secret);
            byte[] data = Encoding.UTF8.GetBytes("blob content " + Guid.NewGuid());

            string fromStream = NewName();
            client.UploadData(fromStream, new MemoryStream(data));
            Assert.Equal(data, Download(client, fromStream));

            string fromBytes = NewName();
            client.UploadData(fromBytes, data);
            Assert.Equal(data, Download(client, fromBytes));

            string fromFile = NewName();
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            client.UploadData(fromFile, path);
            // The temp file is deleted before reading back, so the compared bytes can only come
            // from storage.
            File.Delete(path);
            Assert.Equal(data, Download(client, fromFile));
        }

        [Fact]
        public void UploadData_ExistingName_Fails()
        {
            var client = new SASClient(m_baseUrl, Container, Secret);
            string blobName = NewName();
            client.UploadData(blobName, new byte[] { 1 });
            // The second upload must throw rather than replace the one-byte blob written just
            // before.
            Assert.Throws<RequestFailedException>(() => client.UploadData(blobName, new byte[] { 2 }));
        }

        [Fact]
        public void ClientFromConfigProvider_UsesItsValues()
        {
            string blobName = NewName();
            new SASClient(new ConfigProvider()).GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);
            Assert.Equal("/devstoreaccount1/provided/" + blobName, new Uri(uri).AbsolutePath);
        }

        [Fact]
        public void GetUniqueId_ReadsMachineGuid()
        {
            string guid = Guid.NewGuid().ToString();
            // Writes a fresh MachineGuid under HKLM, which requires Windows and rights to write
            // that key.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                key.SetValue("MachineGuid", guid);
            }
            Assert.Equal(guid, new SASClient("http://127.0.0.1/", Container, Secret).GetUniqueId());
        }
    }
}
