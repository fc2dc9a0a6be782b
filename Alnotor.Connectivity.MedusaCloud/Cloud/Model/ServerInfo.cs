/*
 * Holds a client token, a device id and a server token as plain strings.
 */
namespace Alnotor.Connectivity.MedusaCloud.Cloud.Model 
{
    public class ServerInfo
    {
        public string ClientToken { get; set; }
        public string DeviceId { get; set; }
        public string ServerToken { get; set; }
    }
}
