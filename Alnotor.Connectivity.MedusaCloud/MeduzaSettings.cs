/*
 * Plain settings holder for the cloud connection, with its keys, tokens, server address, table
 * versions, per-device public keys and pending sends.
 */
using System.Collections.Generic;

namespace Alnotor.Connectivity.MedusaCloud
{
    public class MeduzaSettings
    {
        public string Token { get; set; }
        public string ServerToken { get; set; }
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
        public string MedusaConfigurationFileName { get; set; }
        public string RVKMConfVersion { get; set; }
        public string ServerUrl { get; set; }
        public Dictionary<string, string> TableVersions { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Getter-only, so entries are added to this dictionary and it cannot be replaced.
        /// </summary>
        public Dictionary<string, string> DevicePublicKeys { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Maps a key to a SendInfo describing what still has to be sent.
        /// </summary>
        public Dictionary<string, SendInfo> ToSend { get; set; } = new Dictionary<string, SendInfo>();
    }
}
