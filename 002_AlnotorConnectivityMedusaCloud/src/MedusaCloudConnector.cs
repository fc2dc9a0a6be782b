using Alnotor.Warehouse;
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Alnotor.Connectivity.MedusaCloud
{
    /// <summary>
    /// ComVisible(false) keeps this type hidden from COM clients.
    /// </summary>
    [Alnotor.Warehouse.Design.DisplayTypeName("Для работы с сервисами медузы")]
    [ComVisible(false)]
    public class MedusaCloudConnector : IConnector, IConnectivityBase, IEventsProcessor
    {
        /// <summary>
        /// The timeout starts at zero, and the setter stores any value, including negatives,
        /// unchanged.
        /// </summary>
        private int _timeout = 0;

        private bool _enabled;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Идентификатор.
        /// </summary>
        [Description("Идентификатор.")]
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        public bool Initialized
        {
            get;
            // Only this class or a subclass can set this; it starts false.
            protected set;
        }

        public int Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }

        private TimeoutBehavaior timeoutBehavaior = default(TimeoutBehavaior);
        public bool IsSelfTimeoutBehavior => true;

        public bool IsSupportDeviceInfoInArgs
        {
            get
            {
                return false;
            }
        }

        public string TimeoutBehavaior { get; set; }

        public string GetDisplayTextForAction(InvokeMethodAction action)
        {
            return "";
        }

        public Type GetResultType(InvokeMethodAction action)
        {
            return null;
        }


        /// <summary>
        /// DisplayName and Category set the label and the group this setting gets in the property
        /// editor; the four exchange settings share one group.
        /// </summary>
        [DisplayName("Адрес сервера"), Category("Параметры обмена")]
        public string ConnectionUrl { get; set; }


        [DisplayName("Имя файла конфигурации медузы"), Category("Параметры обмена")]
        public string MedusaConfigurationFile { get; set; }


        [DisplayName("Выходная папка"), Category("Параметры обмена")]
        public string OutputFolder { get; set; }

        [DisplayName("Входная папка"), Category("Параметры обмена")]
        public string InputFolder { get; set; }




        /// <summary>
        /// The EventHandlerProperty attribute links each of these string properties to one platform
        /// EventType; the Category groups all three under the same heading in the editor.
        /// </summary>
        [DisplayName("Документ добавлен"), Category("Обработчики событий")]
        [EventHandlerProperty(EventType.DocumentAdded, true)]
        public string DocumentAddedHandler { get; set; }

        [DisplayName("Найден новый внешний документ"), Category("Обработчики событий")]
        [EventHandlerProperty(EventType.NewExternalDocumentList, true)]
        public string NewExternalDocumentListHandler { get; set; }

        [DisplayName("Выгружена номенклатура"), Category("Обработчики событий")]
        [EventHandlerProperty(EventType.ProductsUploaded, true)]
        public string ProductsUploadedHandler { get; set; }
    }
}
