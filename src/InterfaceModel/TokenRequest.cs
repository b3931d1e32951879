/*
 * Request body posted to the token endpoint, naming the container and blob and carrying the shared
 * secret.
 */
using System.Text.Json.Serialization;

namespace Ixlavio.Global.BlobSASClient.InterfaceModel
{
    public class TokenRequest
    {
        [JsonPropertyName("blobContainerName")]
        public string BlobContainerName { get; set; }

        [JsonPropertyName("blobName")]
        public string BlobName { get; set; }

        [JsonPropertyName("sharedSecret")]
        public string SharedSecret { get; set; }
    }
}
