/*
 * Carries only a device id, as a single string.
 */
namespace Alnotor.Connectivity.MedusaCloud.Cloud.Model 
{
    public class ServerRegInfo 
    {
        public string DeviceId { get; set; }
    }
}
