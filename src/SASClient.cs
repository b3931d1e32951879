/*
 * Gets a per-blob URI from a token service over HTTP, then uploads or downloads that blob through
 * an Azure Storage BlobClient built from the URI. Each transfer first calls GetSASAccess, which
 * blocks on GetToken. GetToken posts the container name and shared secret set in the constructor,
 * plus the blob name, and reads back the URI. A fresh token is requested for every transfer.
 * GetUniqueId stands apart and reads the machine's MachineGuid from the registry.
 */
using Ixlavio.Global.BlobSASClient.InterfaceModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Security.AccessControl;
using Azure.Storage.Blobs;

namespace Ixlavio.Global.BlobSASClient
{
    public class SASClient
    {
        HttpClient m_client;
        string m_sharedSecret;
        string m_containerName;

        public SASClient(string uri, string containerName, string sharedSecret)
        {           
            m_client = new HttpClient();
            m_containerName = containerName;
            m_sharedSecret = sharedSecret;
            m_client.BaseAddress = new Uri(uri);
            m_client.DefaultRequestHeaders.Accept.Clear();
            m_client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Reads the three settings from the provider once, so later changes in the provider are
        /// not picked up.
        /// </summary>
        public SASClient(ISASClientConfigProvider configProvider) : this(configProvider.GetBaseUrl(), configProvider.GetBlobContainerName(), configProvider.GetSharedSecret())
        { 
        }

        public void UploadData(string blobName, Stream s)
        {
            GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);
            BlobClient blob = new BlobClient(new Uri(uri));
            blob.Upload(s);
        }

        public void UploadData(string blobName, byte[] buffer)
        {            
            GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);
            BlobClient blob = new BlobClient(new Uri(uri));
            blob.Upload(new BinaryData(buffer));
        }

        /// <summary>
        /// The string is a local file path whose contents are uploaded, not the text to store.
        /// </summary>
        public void UploadData(string blobName, string file)
        {
            GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);            
            BlobClient blob = new BlobClient(new Uri(uri));
            blob.Upload(file);
        }

        /// <summary>
        /// The caller gets the live response stream and should dispose it after reading.
        /// </summary>
        public Stream DownloadData(string blobName)
        {
            GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);
            BlobClient blob = new BlobClient(new Uri(uri));
            var download = blob.DownloadStreaming();
            return download.Value.Content;
        }

        /// <summary>
        /// Blocks until the token request finishes; an HTTP error status raised in GetToken
        /// surfaces here wrapped in an AggregateException.
        /// </summary>
        public void GetSASAccess(string blobName, out string uri, out DateTimeOffset validUntil)
        {
            var task = GetToken(blobName, m_containerName, m_sharedSecret);
            var tokenResponse = task.Result;
            uri = tokenResponse.BlobUri;
            validUntil = tokenResponse.ValidUntil;
        }

        

        async Task<TokenResponse> GetToken(string blobName, string blobContainerName, string sharedSecret)
        {
            // The request runs on the thread pool and is awaited with ConfigureAwait(false), so no
            // continuation needs the caller's synchronization context and the blocking Result in
            // GetSASAccess can complete.
            return await Task.Run(async () =>
            {
                TokenRequest request = new TokenRequest();
                request.BlobContainerName = blobContainerName;
                request.BlobName = blobName;
                request.SharedSecret = sharedSecret;

                StringContent content =
                    new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8,
                        "application/json");

                var httpResponse = await m_client.PostAsync("token", content);

                httpResponse.EnsureSuccessStatusCode();

                var responseContent = await httpResponse.Content.ReadAsStringAsync();

                JsonTextReader reader = new JsonTextReader(new StringReader(responseContent));
                
                JsonSerializer serializer = new JsonSerializer();
                return (TokenResponse)serializer.Deserialize(reader, typeof(TokenResponse));
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the 64-bit registry view on 64-bit systems so a 32-bit process reads the real
        /// Cryptography key rather than the redirected one.
        /// </summary>
        public string GetUniqueId()
        {
            RegistryKey rk;
            if (Environment.Is64BitOperatingSystem)
                rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            else 
                rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

            RegistryKey key = rk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", RegistryRights.ExecuteKey);
            string keyValue = (string)key.GetValue("MachineGuid");
            key.Dispose();
            rk.Dispose();

            return keyValue;
        }
    }
}
