/*
 * Holds one Jabber connection profile's account, server and proxy settings, and is marked
 * serializable. Copy builds a field-by-field duplicate of it.
 */
using System;

namespace DORDETEC.Config
{
	[Serializable]
	public class SJJabberProfile
	{
		public bool useProxy { get; set; }
		public int proxyType { get; set; }
		public string proxyHost { get; set; }
		public string proxyPort { get; set; }
		public bool useProxyAuth { get; set; }
		public string proxyUser { get; set; }
		public string proxyPass { get; set; }
		public bool useSSL;
		public bool useStartTLS;
		public MyState lastState;

		public string profileName = "";
		public string jabberId = "";
		public string host = "";
		public int port = 5222;
		public string userName = "";
		public string encryptedPassword = "";

		public SJJabberProfile Copy()
		{
			SJJabberProfile cp = new SJJabberProfile();
			// Auto-properties keep their values in private backing fields, so NonPublic is what
			// brings the proxy settings into the copy.
			System.Reflection.FieldInfo[] fi = this.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
			foreach (System.Reflection.FieldInfo f in fi)
			{
				// Values are assigned as they are, so the copy shares any referenced object with
				// the original.
				f.SetValue(cp, f.GetValue(this));
			}
			return cp;
		}
	}
}
