/*
 * Sets out the contract between the connector and its exchange with the cloud. Two events bring
 * work in: a new document from a device, and a request for products that carries the asking
 * device's id. The methods start and stop the service, check a connection, manage device
 * registration and register data under a given URL, and push documents, products, environment and
 * tables out. Two enums name the kind of content sent and the direction of a transfer.
 */
using Alnotor.Warehouse;

namespace Alnotor.Connectivity.MedusaCloud
{
    public delegate void OnNewDocumentEventHandler(object sender, OnNewDocumentEventArgs ea);

    /// <summary>
    /// The second argument is a bare device id string, not an EventArgs object.
    /// </summary>
    public delegate void OnNeedProductsEventHandler(object sender, string deviceId);

    /// <summary>
    /// Сервис обмена, которым пользуется коннектор
    /// </summary>
    public interface IExchangeService
    {
        string ConnectionUrl { get; set; }

        event OnNewDocumentEventHandler OnNewDocument;
        event OnNeedProductsEventHandler OnNeedProducts;

        void Start();
        void Stop();
        string CheckConnection(string url);
        string DeviceList(string url, string sessionKey);
        bool RegDevice(string url, string deviceId, string sessionKey);
        bool UnRegDevice(string url, string deviceId);
        string GetRegisterData(string url, string dataId);
        bool SetRegisterData(string url, string dataId, string regData);
        bool ClearRegisterData(string url, string dataId);
        void SendDocument(ActionSession session, string deviceId);
        void SendProducts(ActionSession session);
        void SendProducts(ActionSession session, string deviceId);
        void SendEnvironment();
        void SendTables();
    }

    /// <summary>
    /// Что передается на устройство
    /// </summary>
    public enum ContentType
    {
        Document,
        Environment,
        Products,
        Tables
    }

    public enum Direction
    {
        FromDevice,
        ToDevice
    }
}
