/*
 * Groups a public key and a session key, both strings, with a byte array named Enc.
 */
namespace Alnotor.Connectivity.MedusaCloud.Cloud.Model
{
    public class KeyInfo
    {
		public string PublicKey { get; set; }

		 public string SessionKey { get; set; }

		public byte[] Enc { get; set; }

	}
}
