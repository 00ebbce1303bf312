/*
 * Holds one roster contact as a plain object with public read-write properties. The properties
 * cover the identity fields, the group, subscription state, encryption-key details and flags for
 * messages and ignore. It has no logic or checks, so every field starts at its default (null,
 * false or the enum's zero value) until set.
 */
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.Xml.Dom;
using DORDETEC.Main;

namespace DORDETEC.Main
{
	//to serialize roster data
	public class RosterContactData
	{
		private string _id;
		private string _imId;
		private string _profileName;
		private string _resource;
		private string _name;
		private string _groupName;
		private bool _hasPGP;
		/// <summary>
		/// Set together with hasPGP to track a key exchange that has started but not finished; this
		/// class does not enforce any link between the two.
		/// </summary>
		private bool _awaitingPgpExchange;
		private string _pKeyFingerprint;
		private string _pKeyData;
		/// <summary>
		/// SubscriptionType is the agsXMPP roster subscription enum.
		/// </summary>
		private SubscriptionType _subscr;
		private bool _hasMessages;
		private string _comments;
		private bool _ignore;

		/// <summary>
		/// Every property is a direct get/set over its backing field with no validation or change
		/// notification.
		/// </summary>
		public string id
		{
			get { return _id; }
			set { _id = value; }
		}
		public string imId
		{
			get { return _imId; }
			set { _imId = value; }
		}
		public string profileName
		{
			get { return _profileName; }
			set { _profileName = value; }
		}
		public string resource
		{
			get { return _resource; }
			set { _resource = value; }
		}
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}
		public string groupName
		{
			get { return _groupName; }
			set { _groupName = value; }
		}
		public bool hasPGP
		{
			get { return _hasPGP; }
			set { _hasPGP = value; }
		}
		public bool awaitingPgpExchange
		{
			get { return _awaitingPgpExchange; }
			set { _awaitingPgpExchange = value; }
		}
		public string pKeyFingerprint
		{
			get { return _pKeyFingerprint; }
			set { _pKeyFingerprint = value; }
		}
		public string pKeyData
		{
			get { return _pKeyData; }
			set { _pKeyData = value; }
		}
		public SubscriptionType subscr
		{
			get { return _subscr; }
			set { _subscr = value; }
		}
		public bool hasMessages
		{
			get { return _hasMessages; }
			set { _hasMessages = value; }
		}
		public string comments
		{
			get { return _comments; }
			set { _comments = value; }
		}
		public bool ignore
		{
			get { return _ignore; }
			set { _ignore = value; }
		}

	}
}
