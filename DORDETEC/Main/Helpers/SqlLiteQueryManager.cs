using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using DORDETEC.Windows;

namespace DORDETEC.Main.Helpers
{
    public class SqlLiteQueryManager
    {
        public string ConnectionString { get; protected set; }

        private readonly ArrayList _insertedPool = new ArrayList();
        private readonly Dictionary<string, string> _insertTransactionPool = new Dictionary<string, string>();
        private readonly ArrayList _updateTransactionPool = new ArrayList();

        ///<summary>
        ///Default constructor
        ///</summary>
        ///<param name="connectionString">Initial db file</param>
        public SqlLiteQueryManager(string connectionString)
        {
            ConnectionString = connectionString;
        }

        ///<summary>
        ///Custom constructor
        ///</summary>
        ///<param name="connectionOpts">Additional SQLite parameters</param>
        /// <example>
        /// 	<code> 
        /// 		var ss = new SqlLiteQueryManager(new Dictionary<string, string>
        /// 			{
        /// 				{ "Data Source","db.sqlite" },
        /// 				{ "Cache Size","16384" },
        /// 				{ "Synchronous","normal" },
        /// 				{ "Password","1111"}
        /// 			});
        /// </code>
        /// </example>
        public SqlLiteQueryManager(Dictionary<string, string> connectionOpts)
        {
            var cOpts = connectionOpts.Aggregate(string.Empty, (current, row) => current + string.Format("{0}={1}; ", row.Key, row.Value));
            cOpts = cOpts.Trim().Substring(0, cOpts.Length - 1);
            ConnectionString = cOpts;
        }

        ///<summary>
        ///Execute SQL script, as parameter object <see cref="SQLiteCommand"/>
        ///<para>If you want to use <strong>INSERT UPDATE</strong> and delete methods</para>
        ///</summary>
        ///<param name="command"></param>
        public DataTable ExecuteSql(SQLiteCommand command)
        {
            using (var connection = new SQLiteConnection(ConnectionString))
            {
                connection.Open();
                command.Connection = connection;
                LogWindow.Log(string.Format("ExecuteSql: '{0}'", command.CommandText));
                using (command)
                using (var reader = command.ExecuteReader())
                {
                    var dt = new DataTable();
                    dt.Load(reader);
                    return dt;
                }
            }
        }

        ///<summary>
        ///Execute SQL script, as parameter plain text SQL script
        ///<para>If you want to use <strong>INSERT UPDATE</strong> and delete methods</para>
        ///</summary>
        ///<param name="sql"></param>
        public DataTable ExecuteSql(string sql)
        {
            return ExecuteSql(new SQLiteCommand(sql));
        }

        ///<summary>
        ///Execute a non qurey SQL command, like: Insert, Update and Delete. Return number of effected rows  
        ///</summary>
        ///<param name="command"></param>
        public int ExecuteNonQuery(SQLiteCommand command)
        {
            using (var connection = new SQLiteConnection(ConnectionString))
            {
                connection.Open();
                command.Connection = connection;
                using (command)
                {
                    LogWindow.Log(string.Format("ExecuteNonQuery: '{0}'", command.CommandText));
                    return command.ExecuteNonQuery();
                }
            }
        }

        public int ExecuteNonQuery(SQLiteCommand command, SQLiteConnection connection)
        {
            int returnValue;
            using (command)
            {
                command.Connection = connection;
                LogWindow.Log(string.Format("ExecuteNonQuery: '{0}'", command.CommandText));
                returnValue = command.ExecuteNonQuery();
            }
            return returnValue;
        }


        ///<summary>
        ///Execute a non qurey SQL command, like: Insert, Update and Delete
        ///<para> Return number of effected rows</para> 
        ///</summary>
        ///<param name="sql"></param>
        public int ExecuteNonQuery(string sql)
        {
            return ExecuteNonQuery(new SQLiteCommand(sql));
        }

        ///<summary>
        ///Execute commad and return fisrt value as a string, if recordset is null (empty) return null value
        ///<para>If you want to use <strong>INSERT UPDATE</strong> and delete methods</para>
        ///</summary>
        ///<param name="command"></param>
        public string ExecuteScalar(SQLiteCommand command)
        {
            using (var connection = new SQLiteConnection(ConnectionString))
            {
                connection.Open();
                command.Connection = connection;
                LogWindow.Log(string.Format("ExecuteScalar: '{0}'", command.CommandText));
                using (command)
                {
                    var scalar = command.ExecuteScalar();
                    return scalar == null ? null : scalar.ToString();
                }
            }
        }

        ///<summary>
        ///Execute commad and return fisrt value as a string, if recordset is null (empty) return null value
        ///<para>If you want to use <strong>INSERT UPDATE</strong> and delete methods</para>
        ///</summary>
        ///<param name="sql"></param>
        public string ExecuteScalar(string sql)
        {
            return ExecuteScalar(new SQLiteCommand(sql));
        }

        /// <summary>
        /// Формирует SQL для UPDATE и передает на выполнение методу ExecuteNonQuery().
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которой обновится рекорд.</param>
        /// <param name="data">Словарь. В Key указывается имя поля, в Value его новое значение.</param>
        /// <param name="where">Условие WHERE в выражении UPDATE. Например: "id = 18", без ключевого слова WHERE.</param>
        /// <returns>Метод возвращает TRUE в случае удачного обновления записи, или FALSE в противном случае. 
        /// Новички могут здесь поймать ошибку, связанную с неверным синтаксисом в выражении UPDATE
        /// </returns>
        protected bool? Update(string tableName, Dictionary<string, string> data, string where, bool usingPool = false)
        {
            // Строка выражения SQL
            var value = string.Empty;

            bool? result = null;
            // Формируем SQL
            if (data.Count >= 1)
            {
                foreach (var kvp in data)
                {
                    var field = kvp.Key;
                    var val = kvp.Value;

                    if (val != null && val.Contains("'"))
                        val = val.Replace("'", "''");

                    value += string.Format(" {0} = '{1}',", field, val);
                }
                value = value.Substring(0, value.Length - 1);
            }

            var sql = string.Format("UPDATE {0} SET {1} WHERE {2};", tableName, value, where);

            if (usingPool)
            {
                _updateTransactionPool.Add(sql);
            }
            else
            {
                try
                {
                    ExecuteNonQuery(sql);
                    result = true;
                }
                catch (Exception ex)
                {
                    LogWindow.Log(string.Format("Update: Exception occured. Message: {0}", ex.Message));
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Формирует SQL для DELETE и передает на выполнение методу ExecuteNonQuery().
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которой удалится рекорд.</param>
        /// <param name="where">Условие WHERE в выражении DELETE. Например: "id = 18", без ключевого слова WHERE.</param>
        /// <returns>Метод возвращает TRUE в случае удачного удаления записи, или FALSE в противном случае. 
        /// Новички могут здесь поймать ошибку, связанную с неверным синтаксисом в выражении DELETE
        /// </returns>
        protected bool Delete(string tableName, string where)
        {
            var ret = true;
            try
            {
                var sql = string.Format("DELETE FROM {0} WHERE {1};", tableName, where);
                ExecuteNonQuery(sql);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Формирует SQL для INSERT и передает на выполнение методу ExecuteNonQuery().
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которую вставляется данные.</param>
        /// <param name="data">Словарь. В Key указывается имя поля, в Value его значение.</param>
        /// <returns>Метод возвращает TRUE в случае удачной вставки записи, или FALSE в противном случае. 
        /// Новички могут здесь поймать ошибку, связанную с неверным синтаксисом в выражении INSERT.
        /// </returns>
        protected bool? Insert(string tableName, Dictionary<string, string> data, string key = null)
        {
            var field = string.Empty;
            var value = string.Empty;
            bool? result = null;
            foreach (var kvp in data)
            {
                field += string.Format(" {0},", kvp.Key);
                var val = kvp.Value;
                if (val != null && val.Contains("'"))
                    val = val.Replace("'", "''");

                value += string.Format(" '{0}',", val);
            }

            field = field.Substring(0, field.Length - 1);
            value = value.Substring(0, value.Length - 1);


            var sql = string.Format("INSERT INTO {0}({1}) VALUES({2});", tableName, field, value);

            if (key != null)
            {
                if (!_insertTransactionPool.ContainsKey(key))
                {
                    _insertTransactionPool.Add(key, sql);
                }
                else
                {
                    if (!string.IsNullOrEmpty(sql))
                        try
                        {
                            ExecuteNonQuery(sql);
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            LogWindow.Log(string.Format("Insert: Exception occured. Message: {0}", ex.Message));
                            result = false;
                        }
                }
            }
            else
            {
                try
                {
                    ExecuteNonQuery(sql);
                    result = true;
                }
                catch (Exception ex)
                {
                    LogWindow.Log(string.Format("Insert: Exception occured. Message: {0}", ex.Message));
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Delete all data from table. Return TRUE in case success or FALSE otherwise.
        /// </summary>
        /// <param name="table">TableName of cleared table.</param>
        /// <returns>Return TRUE in case success or FALSE otherwise.</returns>
        private bool ClearTable(string table)
        {
            try
            {
                ExecuteNonQuery(string.Format("DELETE FROM {0};", table));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool InsertTransactionPoolContainsKey(string key)
        {
            return _insertTransactionPool.ContainsKey(key);
        }

        public void RunInsertsTransaction()
        {
            if (_insertTransactionPool.Count <= 0) return;
            try
            {
                using (var connection = new SQLiteConnection(ConnectionString))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            var queuedInserts = new ArrayList(_insertTransactionPool);
                            var inserted = new ArrayList();
                            foreach (var keyValuePair in queuedInserts)
                            {
                                if (_insertedPool.Contains(((KeyValuePair<string, string>)keyValuePair).Key))
                                    continue;
                                var sql = ((KeyValuePair<string, string>)keyValuePair).Value;
                                ExecuteNonQuery(new SQLiteCommand(sql), connection);
                                inserted.Add(((KeyValuePair<string, string>)keyValuePair).Key);
                            }
                            transaction.Commit();
                            _insertedPool.AddRange(inserted);
                        }
                        catch (SQLiteException)
                        {
                            transaction.Rollback();
                            throw;
                        }
                        catch (Exception ex)
                        {
                            MBox.Error(ex, Resources.ErrorDBMS + " - " + ex.Message);
                        }
                        finally
                        {
                            _insertTransactionPool.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(Resources.ErrorDBMS + " - " + ex.Message, ex);
            }
        }

        public void RunUpdatesTransaction()
        {
            if (_updateTransactionPool.Count <= 0) return;
            try
            {
                using (var connection = new SQLiteConnection(ConnectionString))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            var queuedUpdates = new ArrayList(_updateTransactionPool);
                            foreach (string s in queuedUpdates)
                            {
                                ExecuteNonQuery(new SQLiteCommand(s), connection);
                            }
                            transaction.Commit();
                        }
                        catch (SQLiteException)
                        {
                            transaction.Rollback();
                            throw;
                        }
                        catch (Exception ex)
                        {
                            MBox.Error(ex, Resources.ErrorDBMS + " - " + ex.Message);
                        }
                        finally
                        {
                            _updateTransactionPool.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(Resources.ErrorDBMS + " - " + ex.Message, ex);
            }
        }
    }
}
