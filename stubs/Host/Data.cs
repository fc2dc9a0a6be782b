// Stand-in for the warehouse platform (the host that loads the connector): documents, sessions,
// rows, devices and the arguments of InvokeMethod, plain and in memory.
using System;
using System.Collections.Generic;

namespace Alnotor.Connectivity
{
    public class InvokeArgs : Warehouse.Values
    {
        public string GetString(string name)
        {
            return TryGetValue(name, out var value) ? Convert.ToString(value) : null;
        }
    }

    public class InvokeResult
    {
        public object Result { get; set; }
        public Dictionary<string, object> Results { get; } = new Dictionary<string, object>();
    }
}

namespace Alnotor.Warehouse
{
    /// <summary>Named values that read null when unset.</summary>
    public class Values : Dictionary<string, object>
    {
        public new object this[string name]
        {
            get { return TryGetValue(name, out var value) ? value : null; }
            set { base[name] = value; }
        }
    }

    public class Document
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string DocumentType { get; set; }
        public string UserId { get; set; }
        /// <summary>Where the platform keeps the document; empty until it is stored.</summary>
        public string FilePath { get; set; }
        public Values Fields { get; } = new Values();

        public string GetDocumentFileNameByDocumentType()
        {
            return DocumentType + "_" + Id + ".xml";
        }
    }

    /// <summary>The variables an operation reads and fills, and the document it runs for.</summary>
    public class ActionSession
    {
        private readonly Values _variables = new Values();

        public ActionSession() { }

        public ActionSession(Document document, string documentType)
        {
            Document = document;
        }

        public Document Document { get; set; }

        public object this[string name]
        {
            get { return GetVariableValue(name); }
            set { SetVariableValue(name, value); }
        }

        public object GetVariableValue(string name)
        {
            lock (_variables)
                return _variables[name];
        }

        public void SetVariableValue(string name, object value)
        {
            lock (_variables)
                _variables[name] = value;
        }
    }

    public class RowField
    {
        public string FieldName { get; set; }
        public object Value { get; set; }
    }

    public class Row
    {
        public List<RowField> Fields { get; } = new List<RowField>();

        public void SetField(string name, object value)
        {
            var field = Fields.Find(f => f.FieldName == name);
            if (field == null)
                Fields.Add(new RowField { FieldName = name, Value = value });
            else
                field.Value = value;
        }
    }

    public class RowCollection : List<Row> { }

    public class DeviceInfo
    {
        public string DeviceId { get; set; }
        public string UserId { get; set; }
        public DateTime LastInfoTime { get; set; }
    }
}
