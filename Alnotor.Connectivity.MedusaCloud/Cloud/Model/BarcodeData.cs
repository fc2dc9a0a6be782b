/*
 * Holds a barcode's content as one string in the Data property.
 */
namespace Alnotor.Connectivity.MedusaCloud.Cloud.Model
{
	public class BarcodeData
	{
        public string Data { get; set; }
	}
}
