using Alnotor.Warehouse;

namespace Alnotor.Connectivity.MedusaCloud
{
    public delegate void OnNewDocumentEventHandler(object sender, OnNewDocumentEventArgs ea);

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
        string DeviceList(string url, string ses1);
        bool RegDevice(string url, string dev1, string ses2);
        bool UnRegDevice(string url, string dev2);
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
