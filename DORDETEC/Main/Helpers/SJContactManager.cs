/*
 * Stores chat contacts in a SQLite table and creates the database file and schema on demand before
 * queries run. Each query raised through the base class triggers CheckDb twice: once through the
 * overridden OpenConnection and once through this class's own QueryExecuting handler. Beside the
 * table it keeps two in-memory caches, one of roster objects by imId and one of row ids by profile
 * and then imId. AddContact and RemoveContact write at once, but UpdateContact only queues its
 * statement until RunContactTransactions commits it.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Data.SQLite;
using System.Linq;

using DORDETEC.Config;
using DORDETEC.Windows;
using agsXMPP.protocol.iq.roster;

namespace DORDETEC.Main.Helpers
{
	public sealed class SJContactManager : SQLiteQueryManager
	{
		private const string table = "contacts";

		/// <summary>
		/// Reads always come from configuration, so the base constructor's assignment does not
		/// change what this returns.
		/// </summary>
		public override string ConnectionString
		{
			get
			{
				return SJConfig.GetContactsConnectionString();
			}
		}

		/// <summary>
		/// Roster objects by imId, held only in memory; the first one added for an imId stays until
		/// UpdateRuntimeContact replaces it.
		/// </summary>
		private Dictionary<string, RosterContact> RuntimeContactsPool = new Dictionary<string, RosterContact>();

		/// <summary>
		/// Row ids per profile name, then per imId; GetContactRowId fills it and RemoveContact
		/// prunes it.
		/// </summary>
		private Dictionary<string, Dictionary<string, string>> rowIds = new Dictionary<string, Dictionary<string, string>>();

		public SJContactManager()
			: base(SJConfig.GetContactsConnectionString())
		{
			// This handler is added after the base handler, which opens the connection through the
			// overridden OpenConnection, so CheckDb runs before the open and again after it.
			QueryExecuting += ManagerQueryExecuting;
		}

		~SJContactManager()
		{
			QueryExecuting -= ManagerQueryExecuting;
		}

		public override SQLiteConnection OpenConnection()
		{
			CheckDb();

			return base.OpenConnection();
		}


		public void AddRuntimeContact(string imId, RosterContact contact)
		{
			if (!RuntimeContactsPool.ContainsKey(imId)) {
				RuntimeContactsPool.Add(imId, contact);
			}
		}

		public RosterContact GetRuntimeContact(string imId)
		{
			// Null when the imId was never added.
			RosterContact contact = null;
			if (RuntimeContactsPool.ContainsKey(imId)) {
				RuntimeContactsPool.TryGetValue(imId, out contact);
			}

			return contact;
		}

		public void UpdateRuntimeContact(string imId, RosterContact contact)
		{
			if (RuntimeContactsPool.ContainsKey(imId)) {
				RuntimeContactsPool[imId] = contact;
			}
		}

		/// <summary>
		/// The first call for a profile loads all of its id/imId pairs into rowIds. Later calls
		/// answer from that cache, query only on a miss and cache any hit. Null when no row
		/// matches.
		/// </summary>
		public string GetContactRowId(string imId, string profileName)
		{
			if (!rowIds.ContainsKey(profileName)) {
				rowIds.Add(profileName, new Dictionary<string, string>());
				SQLiteCommand rowsCommand = new SQLiteCommand(String.Format("SELECT id, imId FROM {0} WHERE profileName=@profileName", table));
				rowsCommand.Parameters.AddWithValue("@profileName", profileName);
				DataTable rows = ExecuteSql(rowsCommand);
				string id;
				string _imId;
				foreach (DataRow r in rows.Rows) {
					id = r[0].ToString();
					_imId = r[1].ToString();
					rowIds[profileName][_imId] = id;
				}
			}

			if (rowIds[profileName].ContainsKey(imId)) {
				return rowIds[profileName][imId];
			} else {
				// Fallback lookup for a row added after the profile's rows were cached.
				SQLiteCommand idCommand = new SQLiteCommand(String.Format("SELECT id FROM {0} WHERE imId=@imId AND profileName=@profileName", table));
				idCommand.Parameters.AddWithValue("@imId", imId);
				idCommand.Parameters.AddWithValue("@profileName", profileName);
				string rowId = ExecuteScalar(idCommand);
				if (rowId != null) {
					rowIds[profileName][imId] = rowId;
					return rowId;
				}
			}
			return null;
		}

		/// <summary>
		/// Matches imId across all profiles and returns the first row's contact, or null.
		/// </summary>
		public RosterContactData GetContactByImId(string imId)
		{
			string query = String.Format("SELECT * FROM {0} WHERE imId=@imId LIMIT 1", table);
			SQLiteCommand command = new SQLiteCommand(query);
			command.Parameters.AddWithValue("@imId", imId);
			DataTable results = ExecuteSql(command);
			RosterContactData data = null;
			foreach (DataRow row in results.Rows) {
				data = UnpackDbContact(row);
			}
			return data;
		}

		public ArrayList GetProfileContacts(string profile)
		{
			ArrayList items = new ArrayList();
			string query = string.Format("SELECT * FROM {0} WHERE profileName=@profileName", table);
			SQLiteCommand command = new SQLiteCommand(query);
			command.Parameters.AddWithValue("@profileName", profile);
			DataTable results = ExecuteSql(command);
			foreach (DataRow result in results.Rows) {
				items.Add(UnpackDbContact(result));
			}
			return items;
		}

		/// <summary>
		/// Inserts the contact at once and gives its row id, or null when nothing was inserted. Data
		/// without "imId" is not inserted at all.
		/// </summary>
		public string AddContact(Dictionary<string, string> data)
		{
			string imIdKeyName = "imId";
			if (data.Keys.Contains<string>(imIdKeyName)) {
				// Insert without a key runs at once and returns bool?, so comparing to true also
				// covers null. last_insert_rowid then reads the new id on the same connection.
				if (Insert(table, data) == true)
					return ExecuteScalar("SELECT last_insert_rowid()");
			}
			return null;
		}

		/// <summary>
		/// Copies the fields named in modifiedFields that exist in data and queues the UPDATE, so
		/// nothing reaches the table until RunContactTransactions runs. A field listed twice in
		/// modifiedFields makes Add throw.
		/// </summary>
		public void UpdateContact(Dictionary<string, string> data, ArrayList modifiedFields, string id)
		{
			Dictionary<string, string> toUpdate = new Dictionary<string, string>();
			string value;
			foreach (string key in modifiedFields) {
				value = "";
				if (data.TryGetValue(key, out value)) {
					toUpdate.Add(key, value);
				}
			}
			// Quotes are doubled to keep the id inside its literal, e.g. 5 gives id='5'; a null id
			// becomes ''.
			Update(table, toUpdate, String.Format("id='{0}'", (id ?? "").Replace("'", "''")), true);
		}

		public void RemoveContact(string id)
		{
			try {
				Delete(table, String.Format("id='{0}'", (id ?? "").Replace("'", "''")));
				// Drops cache entries that point at the deleted id in every profile. The imIds are
				// copied to a list first, since removing from a dictionary during enumeration
				// throws.
				foreach (Dictionary<string, string> ids in rowIds.Values)
					foreach (string imId in ids.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
						ids.Remove(imId);
			}
			catch(Exception e) {
				App.HandleError(Resources.ErrorDBMS + " - " + e.Message, e);
			}
		}

		public void RunContactTransactions()
		{
			// Pooled updates commit in one transaction, then pooled inserts in another, so a
			// rollback in one leaves the other untouched.
			RunUpdatesTransaction();
			RunInsertsTransaction();
		}

		/// <summary>
		/// Compares each public property of data with the same-named column of the stored row found
		/// by id, and lists the names that differ. Only string, Boolean and SubscriptionType values
		/// take part, so a null property is skipped. The list is empty when id is null or no row
		/// has it. Example: name "Bob" against a stored "Robert" gives ["name"].
		/// </summary>
		public ArrayList IsNeedUpdate(RosterContactData data)
		{
			ArrayList result = new ArrayList();
			if (data.id != null) {
				string query = String.Format("SELECT * FROM {0} WHERE id=@id LIMIT 1", table);
				SQLiteCommand command = new SQLiteCommand(query);
				command.Parameters.AddWithValue("@id", data.id);
				DataTable results = ExecuteSql(command);
				foreach (DataRow row in results.Rows) {
					Type t = data.GetType();
					IList<PropertyInfo> props = new List<PropertyInfo>(t.GetProperties());
					foreach (PropertyInfo prop in props) {
						string name = prop.Name;
						object value = prop.GetValue(data, null);
						if (value is string) {
							if (value.ToString() != row[name].ToString()) {
								result.Add(name);
							}
						}
						else if (value is Boolean) {
							if (Convert.ToBoolean(value) != Convert.ToBoolean(row[name])) {
								result.Add(name);
							}
						}
						else if (value is SubscriptionType) {
							// Enums compare by name, the same text that UnpackDbContact parses
							// back with StringToEnum.
							if (value.ToString() != row[name].ToString()) {
								result.Add(name);
							}
						}
					}
				}
			}
			
			return result;
		}

		public T StringToEnum<T>(string name)
		{
			return (T)Enum.Parse(typeof(T), name);
		}

		/// <summary>
		/// Builds a RosterContactData from one row by column name. Every listed column must exist,
		/// and the subscr text must name a SubscriptionType member.
		/// </summary>
		RosterContactData UnpackDbContact(DataRow row)
		{
			return new RosterContactData() {
				id = row["id"].ToString(),
				imId = row["imId"].ToString(),
				profileName = row["profileName"].ToString(),
				resource = row["resource"].ToString(),
				name = row["name"].ToString(),
				groupName = row["groupName"].ToString(),
				hasPGP = Convert.ToBoolean(row["hasPGP"]),
				awaitingPgpExchange = Convert.ToBoolean(row["awaitingPgpExchange"]),
				pKeyFingerprint = row["pKeyFingerprint"].ToString(),
				pKeyData = row["pKeyData"].ToString(),
				subscr = StringToEnum<SubscriptionType>(row["subscr"].ToString()),
				hasMessages = Convert.ToBoolean(row["hasMessages"]),
				comments = row["comments"].ToString(),
				ignore = Convert.ToBoolean(row["ignore"])
			};
		}
		
		void CheckDb()
		{
			// Runs only when the file is missing and the settings directory exists. The file is
			// created before the statements run, so the QueryExecuting raised by each
			// ExecuteNonQuery re-enters CheckDb, finds the file and stops.
			if (!File.Exists(SJConfig.GetContactsFileName()) && Directory.Exists(SJConfig.GetUserSettingsDir())) {
				SQLiteConnection.CreateFile(SJConfig.GetContactsFileName());
				try {
					string query = String.Format(@"CREATE TABLE {0} (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        imId CHAR(128),
                        profileName CHAR(128),
                        resource CHAR(128),
                        name CHAR(128),
                        groupName CHAR(128),
                        hasPGP TINYINT,
						awaitingPgpExchange TINYINT,
						pKeyFingerprint CHAR(128),
						pKeyData TEXT,
						subscr CHAR(32),
						hasMessages TINYINT,
						comments TEXT,
						ignore TINYINT)", table
					);
					string indexQuery1 = "CREATE INDEX imId_index ON contacts(imId)";
					string indexQuery2 = "CREATE INDEX profile_index ON contacts(profileName)";
					ExecuteNonQuery(query);
					ExecuteNonQuery(indexQuery1);
					ExecuteNonQuery(indexQuery2);
				}
				catch(Exception e) {
					App.HandleError(Resources.ErrorDBMS + " - " + e.Message, e);
					// Removing the half-built file lets the next query retry creation from
					// scratch.
					File.Delete(SJConfig.GetContactsFileName());
				}
			}
		}
		private void ManagerQueryExecuting(object sender, EventArgs e)
		{
			CheckDb();
		}
	}
}
