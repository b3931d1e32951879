/*
 * Reply from the token endpoint: a URI for one blob and the time it stays valid.
 */
using System;
using System.Text.Json.Serialization;

namespace Ixlavio.Global.BlobSASClient.InterfaceModel
{
    public class TokenResponse
    {
        [JsonPropertyName("blobUri")]
        public string BlobUri { get; set; }

        [JsonPropertyName("validUntil")]
        public DateTimeOffset ValidUntil { get; set; }
    }
}
