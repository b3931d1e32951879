/*
 * Uploads a local file as a blob, prints when its access link expires, then writes the stored blob
 * back to standard output. AppConfigProvider reads the base URL, shared secret and container name
 * from the application settings. Main passes it to SASClient, requests access to get the expiry,
 * uploads the file, and streams the downloaded blob to stdout.
 */
using Ixlavio.Global.BlobSASClient;
using System;
using System.Configuration;
using System.IO;

namespace Example
{
    class AppConfigProvider : ISASClientConfigProvider
    {
        public string GetBaseUrl() => ConfigurationManager.AppSettings["BaseUrl"];

        public string GetSharedSecret() => ConfigurationManager.AppSettings["SharedSecret"];

        public string GetBlobContainerName() => ConfigurationManager.AppSettings["BlobContainerName"];
    }

    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono Example.exe FILE");
                return;
            }
            var client = new SASClient(new AppConfigProvider());
            // The blob is named by the file name alone, so files with the same name in different
            // folders map to one blob.
            string blobName = Path.GetFileName(args[0]);
            client.GetSASAccess(blobName, out string uri, out DateTimeOffset validUntil);
            Console.WriteLine("link valid until " + validUntil);
            client.UploadData(blobName, args[0]);
            using (Stream s = client.DownloadData(blobName))
            using (Stream output = Console.OpenStandardOutput())
            {
                s.CopyTo(output);
            }
        }
    }
}
