/*
 * Part of the connector class that holds exchange settings: a configuration file name and input
 * and output folders, grouped under one category for property editors. It also answers action
 * queries with fixed stub values.
 */
using Alnotor.Warehouse;
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Alnotor.Connectivity.MedusaCloud
{
    [Alnotor.Warehouse.Design.DisplayTypeName("Для работы с сервисами медузы")]
    [ComVisible(false)]
    public partial class MedusaCloudConnector : IConnector, IConnectivityBase, IEventsProcessor
    {
        /// <summary>
        /// Ignores the action and always returns an empty string.
        /// </summary>
        public string GetDisplayTextForAction(InvokeMethodAction action)
        {
            return "";
        }

        /// <summary>
        /// Returns null for every action, so no result type is reported.
        /// </summary>
        public Type GetResultType(InvokeMethodAction action)
        {
            return null;
        }


        /// <summary>
        /// Plain auto-properties with no validation; any string, including null, is accepted.
        /// </summary>
        [DisplayName("Имя файла конфигурации медузы"), Category("Параметры обмена")]
        public string MedusaConfigurationFile { get; set; }


        [DisplayName("Выходная папка"), Category("Параметры обмена")]
        public string OutputFolder { get; set; }

        [DisplayName("Входная папка"), Category("Параметры обмена")]
        public string InputFolder { get; set; }
    }
}
