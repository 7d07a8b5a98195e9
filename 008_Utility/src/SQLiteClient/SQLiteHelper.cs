using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Utility.Log;
using SCConstants = Utility.LocalPolicy.PolicyConstants.SCConstants;

namespace SQLiteClient
{
    /// <summary>
    /// SQLite databases named by file path. Each database gets the blocked-device table when it
    /// lacks one. Failures are logged, never thrown.
    /// </summary>
    public class SQLiteHelper
    {
        private static readonly SQLiteHelper instance = new SQLiteHelper();
        private readonly object dbLock = new object();

        public static SQLiteHelper GetInstance
        {
            get { return instance; }
        }

        private SqliteConnection Open(string db)
        {
            string path = db.Replace('\\', Path.DirectorySeparatorChar);
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            SqliteConnection connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            using (SqliteCommand command = new SqliteCommand("CREATE TABLE IF NOT EXISTS " + SCConstants.TABLE_NAME + " (UNIQUE_USB_ID INTEGER, DEVICE_TYPE TEXT, DEVICE_NAME TEXT, DEVICE_INSTANCE_PATH TEXT, RESERVED TEXT);", connection))
            {
                command.ExecuteNonQuery();
            }
            return connection;
        }

        private void Execute(string db, IEnumerable<string> sqls)
        {
            lock (dbLock)
            {
                try
                {
                    using (SqliteConnection connection = Open(db))
                    {
                        foreach (string sql in sqls)
                        {
                            using (SqliteCommand command = new SqliteCommand(sql, connection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Common.ErrorFormat("SQLite {0} : {1}", db, e);
                }
            }
        }

        /// <summary>
        /// The rows as a JSON array of objects keyed by column name; "[]" when there are none or
        /// the query fails.
        /// </summary>
        public string ReadData(string db, string sql)
        {
            JArray rows = new JArray();
            lock (dbLock)
            {
                try
                {
                    using (SqliteConnection connection = Open(db))
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            JObject row = new JObject();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                row[reader.GetName(i)] = reader.IsDBNull(i) ? JValue.CreateNull() : new JValue(reader.GetValue(i));
                            }
                            rows.Add(row);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Common.ErrorFormat("SQLite {0} : {1}", db, e);
                }
            }
            return rows.ToString(Newtonsoft.Json.Formatting.None);
        }

        public void InsertData(string db, string sql)
        {
            Execute(db, new[] { sql });
        }

        public void InsertData(string db, List<string> sqls)
        {
            Execute(db, sqls);
        }

        public void CreateTable(string db, string sql)
        {
            Execute(db, new[] { sql });
        }
    }
}
