namespace Alnotor.Connectivity.MedusaCloud.Cloud.Model
{
    /// <summary>
    /// A device known to the cloud; IsNew marks one still waiting for registration.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public bool IsNew { get; set; }
    }
}
