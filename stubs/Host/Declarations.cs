// Stand-in for the warehouse platform (the host that loads the connector): the attributes, enums
// and interfaces the connector names, declared and nothing more.
using System;

namespace Alnotor.Connectivity
{
    public interface IConnector : IDisposable { }

    public interface IConnectivityBase { }

    public interface IEventsProcessor { }

    public class InvokeMethodAction { }
}

namespace Alnotor.Licensing
{
    public class LicenseExternalSystem { }
}

namespace Alnotor.DataCollection.Xml
{
    public enum XmlSerializationType { Never }

    public class XmlSerializableAttribute : Attribute
    {
        public XmlSerializableAttribute(XmlSerializationType type) { }
    }
}

namespace Alnotor.Warehouse.Design
{
    public class DisplayTypeNameAttribute : Attribute
    {
        public DisplayTypeNameAttribute(string name) { }
    }
}

namespace Alnotor.Warehouse
{
    public enum EventType { DocumentCreated, NewExternalDocumentList, ProductsUploaded, EnvironmentUpdated }

    public enum TimeoutBehavaior { }

    public class EventHandlerPropertyAttribute : Attribute
    {
        public EventHandlerPropertyAttribute(EventType eventType, bool serverHosted) { }
    }

    public class EventProcessorAttribute : Attribute
    {
        public EventType EventType { get; set; }
    }

    public class DocumentEventProcessorAttribute : EventProcessorAttribute
    {
        public string DocumentType { get; set; }
    }
}
