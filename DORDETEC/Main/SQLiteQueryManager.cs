/*
 * Wraps one SQLite connection and runs commands on it, logging each statement to LogWindow. Each
 * Execute method raises QueryExecuting first, and the handler added by both constructors calls
 * OpenConnection, so the connection opens lazily and again after CloseConnection. Insert and
 * Update either run at once or, given a key or usingPool, queue their SQL text.
 * RunInsertsTransaction and RunUpdatesTransaction later run those queues inside a transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using DORDETEC.Main;
using DORDETEC.Windows;

namespace DORDETEC.Main
{
	public class SQLiteQueryManager
	{
		public virtual string ConnectionString
		{
			get;
			protected set;
		}

		/// <summary>
		/// Keys whose inserts RunInsertsTransaction has committed; a key listed here is skipped on
		/// later runs, so each queued insert runs at most once per instance.
		/// </summary>
		private ArrayList insertedPool = new ArrayList();

		/// <summary>
		/// Queued INSERT text by caller key; a key that is already queued is refused, not
		/// overwritten.
		/// </summary>
		private Dictionary<string, string> insertTransactionPool = new Dictionary<string, string>();
		/// <summary>
		/// Queued UPDATE text, run in the order added; a duplicate runs again.
		/// </summary>
		private ArrayList updateTransactionPool = new ArrayList();

		public SQLiteQueryManager(string connectionString)
		{
			this.ConnectionString = connectionString;
			this.connection = new SQLiteConnection(this.ConnectionString);

			QueryExecuting += SQLiteQueryManagerQueryExecuting;
		}

		private void SQLiteQueryManagerQueryExecuting(object sender, EventArgs e)
		{
			OpenConnection();
		}

		/// <summary>
		/// Joins each pair as "key=value; " and trims the string: {"Data Source": "a.db"} gives
		/// "Data Source=a.db;".
		/// </summary>
		public SQLiteQueryManager(Dictionary<string, string> connectionOpts)
		{
			string opts = "";
			foreach (KeyValuePair<string, string> opt in connectionOpts) {
				opts += string.Format("{0}={1}; ", opt.Key, opt.Value);
			}

			opts = opts.Trim().Substring(0, opts.Length - 1);
			this.ConnectionString = opts;
			this.connection = new SQLiteConnection(this.ConnectionString);
			QueryExecuting += SQLiteQueryManagerQueryExecuting;
		}

		~SQLiteQueryManager()
		{
			QueryExecuting -= SQLiteQueryManagerQueryExecuting;

			this.CloseConnection();
		}

		public event EventHandler QueryExecuting;

		/// <summary>
		/// Builds a new connection object whenever the current one is not open, so a closed
		/// connection is replaced rather than reopened. Logs and returns null on failure.
		/// </summary>
		public virtual SQLiteConnection OpenConnection()
		{
			try {
				if (!IsConnectionOpen) {
					connection = new SQLiteConnection(this.ConnectionString);
					this.connection.Open();
				}

				return this.connection;
			}
			catch(Exception e) {
				LogWindow.Log(string.Format("Error while oppening connection: {0}", e.Message));
				return null;
			}
		}

		public void CloseConnection()
		{
			try {
				if (this.connection != null) {
					this.connection.Close();
					// Nulling the field makes IsConnectionOpen false, so the next query builds a
					// fresh connection.
					this.connection = null;
				}
			}
			catch (Exception e) {
				LogWindow.Log(string.Format("Error while closing connection: {0}", e.Message));
			}
		}

		public DataTable ExecuteSql(SQLiteCommand command)
		{
			RaiseQueryExecuting();
			command.Connection = this.connection;
			LogWindow.Log(string.Format("ExecuteSql: '{0}'", command.CommandText));

			using (SQLiteDataReader reader = command.ExecuteReader()) {
				DataTable result = new DataTable();
				// Load copies all rows into the DataTable, so the table stays usable after the
				// reader is disposed.
				result.Load(reader);
				return result;
			}
		}

		public DataTable ExecuteSql(string sql)
		{
			using (SQLiteCommand command = new SQLiteCommand(sql))
				return ExecuteSql(command);
		}

		public int ExecuteNonQuery(SQLiteCommand command)
		{
			RaiseQueryExecuting();
			command.Connection = this.connection;
			int result = 0;
			// The using disposes the caller's command, so a command passed here cannot be reused.
			using (command) {
				LogWindow.Log(string.Format("ExecuteNonQuery: '{0}'", command.CommandText));
				result = command.ExecuteNonQuery();
			}
			
			return result;
		}

		public int ExecuteNonQuery(string sql)
		{
			return ExecuteNonQuery(new SQLiteCommand(sql));
		}

		public string ExecuteScalar(SQLiteCommand command)
		{
			RaiseQueryExecuting();
			command.Connection = this.connection;
			LogWindow.Log(string.Format("ExecuteScalar: '{0}'", command.CommandText));
			object o = command.ExecuteScalar();
			// Null only when the query returns no row; a NULL column converts through DBNull to an
			// empty string.
			if (o != null)
				return o.ToString();
			return null;
		}

		public string ExecuteScalar(string sql)
		{
			using (SQLiteCommand command = new SQLiteCommand(sql))
				return ExecuteScalar(command);
		}

		/// <summary>
		/// Builds " key = 'value'" pairs with single quotes doubled and the trailing comma cut, and
		/// a null value becomes ''. With usingPool the text is queued and null is returned;
		/// otherwise it runs now and returns true or false. Example: {name: O'Neil} with where
		/// id='5' gives UPDATE contacts SET  name = 'O''Neil' WHERE id='5';
		/// </summary>
		protected bool? Update(string tableName, Dictionary<string, string> data, string where, bool usingPool = false)
		{
			string vals = "";
			string value = "";
			bool? returnCode = null;
			if (data.Count >= 1) {
				string key;
				foreach (KeyValuePair<string, string> kv in data) {
					key = kv.Key;
					value = kv.Value;
					if (value != null && value.Contains("'")) {
						value = value.Replace("'", "''");
					}
					vals += String.Format(" {0} = '{1}',", key, value);
				}
				vals = vals.Substring(0, vals.Length - 1);
			}
			string query = string.Format("UPDATE {0} SET {1} WHERE {2};", tableName, vals, where);
			if (usingPool) {
				updateTransactionPool.Add(query);
			} else {
				try {
					ExecuteNonQuery(query);
					returnCode = true;
				}
				catch (Exception e) {
					LogWindow.Log(string.Format("Update: Exception occured. Message: {0}", e.Message));
					returnCode = false;
				}
			}
			return returnCode;
		}

		/// <summary>
		/// Shows the exception in a Windows Forms message box and returns false instead of
		/// throwing.
		/// </summary>
		protected bool Delete(string tableName, string where)
		{
			bool res = true;
			try {
				string query = string.Format("DELETE FROM {0} WHERE {1};", tableName, where);
				ExecuteNonQuery(query);
			}
			catch(Exception e) {
				System.Windows.Forms.MessageBox.Show(e.Message);
				res = false;
			}
			return res;
		}

		/// <summary>
		/// Quotes values as Update does. With a key the text is queued and null returned, or false
		/// if that key is already queued; without a key it runs now and returns true or false.
		/// </summary>
		protected bool? Insert(string tableName, Dictionary<string, string> data, string key = null)
		{
			string names = "";
			string vals = "";
			string value = "";
			bool? returnCode = null;
			foreach (KeyValuePair<string, string> kv in data) {
				names += String.Format(" {0},", kv.Key);
				value = kv.Value;
				if (value != null && value.Contains("'")) {
					value = value.Replace("'", "''");
				}
				vals += String.Format(" '{0}',", value);
			}
			names = names.Substring(0, names.Length - 1);
			vals = vals.Substring(0, vals.Length - 1);

			string query = string.Format("INSERT INTO {0}({1}) VALUES({2});", tableName, names, vals);
			if (key != null) {
				if (!insertTransactionPool.ContainsKey(key)) {
					insertTransactionPool.Add(key, query);
				} else {
					returnCode = false;
				}

			} else {
				try {
					ExecuteNonQuery(query);
					returnCode = true;
				}
				catch (Exception e) {
					LogWindow.Log(string.Format("Insert: Exception occured. Message: {0}", e.Message));
					returnCode = false;
				}
			}

			return returnCode;
		}

		/// <summary>
		/// Deletes the rows of every table listed in sqlite_master and keeps the schema. ClearTable
		/// comes before the &amp;&amp;, so one failed table does not stop the rest.
		/// </summary>
		protected bool ClearDB()
		{
			try {
				DataTable vals = ExecuteSql("SELECT NAME FROM sqlite_master WHERE type='table' ORDER BY NAME;");
				bool cleared = true;
				foreach (DataRow row in vals.Rows) {
					cleared = ClearTable(row["NAME"].ToString()) && cleared;
				}
				return cleared;
			}
			catch {
				return false;
			}
		}

		protected bool ClearTable(string table)
		{
			try {
				ExecuteNonQuery(String.Format("DELETE FROM {0};", table));
				return true;
			}
			catch {
				return false;
			}
		}

		private SQLiteConnection connection;

		public bool IsConnectionOpen
		{
			get
			{
				return (connection != null && connection.State == System.Data.ConnectionState.Open);
			}
		}

		public bool InsertTransactionPoolContainsKey(string key)
		{
			return insertTransactionPool.ContainsKey(key);
		}

		public void RunInsertsTransaction()
		{
			if (insertTransactionPool.Count > 0) {
				try {
					if (!IsConnectionOpen) {
						OpenConnection();
					}

					// Each ExecuteNonQuery below raises QueryExecuting, but OpenConnection finds
					// this connection open and keeps it, so the statements run on the connection
					// that holds the transaction.
					using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted)) {
						try {
							ArrayList inserted = new ArrayList();
							foreach (KeyValuePair<string, string> kv in insertTransactionPool) {
								// Keys already committed on an earlier run are skipped.
								if (!insertedPool.Contains(kv.Key)) {
									ExecuteNonQuery(kv.Value);
									inserted.Add(kv.Key);
								}
							}
							transaction.Commit();
							// Keys are recorded only after the commit, so rolled-back inserts are
							// not marked as done.
							insertedPool.AddRange(inserted);
						}
						catch (Exception e) {
							// After the rollback the finally block still empties the queue, so
							// failed inserts are dropped rather than retried.
							transaction.Rollback();
							MBox.Error(e, Resources.ErrorDBMS + " - " + e.Message);
						}
						finally {
							// clear transaction pool
							insertTransactionPool.Clear();
						}
					}
				}
				catch (Exception e) {
					// Failures before the transaction starts, such as BeginTransaction throwing,
					// land here and leave the queue untouched.
					App.HandleError(Resources.ErrorDBMS + " - " + e.Message, e);
				}
			}
		}

		/// <summary>
		/// Follows the same flow as RunInsertsTransaction without key tracking: every queued UPDATE
		/// runs in order, and the queue empties whether it commits or rolls back.
		/// </summary>
		public void RunUpdatesTransaction()
		{
			if (updateTransactionPool.Count > 0) {
				try {
					if (!IsConnectionOpen) {
						OpenConnection();
					}

					using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted)) {
						try {
							foreach (string query in updateTransactionPool) {
								ExecuteNonQuery(query);
							}
							transaction.Commit();
						}
						catch (Exception e) {
							transaction.Rollback();
							MBox.Error(e, Resources.ErrorDBMS + " - " + e.Message);
						}
						finally {
							// clear transaction pool
							updateTransactionPool.Clear();
						}
					}
				}
				catch (Exception e) {
					App.HandleError(Resources.ErrorDBMS + " - " + e.Message, e);
				}
			}
		}

		protected void RaiseQueryExecuting()
		{
			// With no subscribers the event is null, so nothing is raised.
			if (QueryExecuting != null) {
				QueryExecuting(this, EventArgs.Empty);
			}
		}
	}
}
