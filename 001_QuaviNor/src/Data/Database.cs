/*
 * Reads and writes one SQLite database file, with a fresh connection for each call. UseDB must
 * come before any query, because it supplies the connection string that the private Open method
 * uses. UseTable must come before GetProfile, deleteRecord and insertRecord, because they splice
 * its name into their SQL. Records are looked up and deleted by their name column, and the image
 * column carries the stored bytes.
 */
using System;
using System.Collections.Generic;

using Mono.Data.Sqlite;

namespace QuaviNor.Data
{
    /// <summary>
    /// Profile の保存先データベース (.QUAVINOR ファイル、SQLite)。
    /// 呼び出しごとに接続を開いて閉じる。
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Set by UseDB and read by every call that opens a connection, so UseDB has to run before
        /// any of them.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Placed inside square brackets in the record queries; it is text in the SQL, not a
        /// parameter.
        /// </summary>
        private string tableName;

        public void CreateDB(string path)
        {
            // Only creates the file; tables come later through ExecuteNonQuery.
            SqliteConnection.CreateFile(path);
        }

        public void UseDB(string path)
        {
            // For example, the path "x.QUAVINOR" gives "Data Source=x.QUAVINOR".
            connectionString = String.Format("Data Source={0}", path);
        }

        public void UseTable(string name)
        {
            tableName = name;
        }

        public String[] ListTable()
        {
            List<String> names = new List<String>();
            // Lists the table names recorded in sqlite_master; a database with no tables gives an
            // empty array.
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(
                        "SELECT name FROM sqlite_master WHERE type = 'table'", connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
            }
            return names.ToArray();
        }

        public int ExecuteNonQuery(string sql)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                // Returns the count of affected rows as reported by SQLite, for any SQL text
                // passed in.
                return command.ExecuteNonQuery();
            }
        }

        // name のレコードの image、無ければ null
        public byte[] GetProfile(string name)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(
                        String.Format("SELECT [image] FROM [{0}] WHERE [name] = @name", tableName), connection))
            {
                command.Parameters.AddWithValue("@name", name);
                // ExecuteScalar yields the first column of the first row, so the method returns
                // null when there is no row and when the value is not a byte array (a NULL column,
                // for instance). When several rows share the name, the first one returned wins.
                return command.ExecuteScalar() as byte[];
            }
        }

        public void deleteRecord(string name)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(
                        String.Format("DELETE FROM [{0}] WHERE [name] = @name", tableName), connection))
            {
                command.Parameters.AddWithValue("@name", name);
                // Removes every row with this name; a name with no rows is not an error.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a row without replacing an existing one of the same name, so keeping one row per
        /// name needs deleteRecord first.
        /// </summary>
        public void insertRecord(string folder, string name, string ext, string memo,
                                 byte[] image, int size, Guid prev, Guid guid, Guid next)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = new SqliteCommand(
                        String.Format("INSERT INTO [{0}] ([folder], [name], [ext], [memo], [image], [size], [prev], [guid], [next], [datetime])"
                                    + " VALUES (@folder, @name, @ext, @memo, @image, @size, @prev, @guid, @next, @datetime)", tableName), connection))
            {
                command.Parameters.AddWithValue("@folder", folder);
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@ext", ext);
                command.Parameters.AddWithValue("@memo", memo);
                command.Parameters.AddWithValue("@image", image);
                command.Parameters.AddWithValue("@size", size);
                command.Parameters.AddWithValue("@prev", prev);
                command.Parameters.AddWithValue("@guid", guid);
                command.Parameters.AddWithValue("@next", next);
                // Stamped with local time at the moment of insertion.
                command.Parameters.AddWithValue("@datetime", DateTime.Now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The caller owns the opened connection and closes it by disposing it in a using block.
        /// </summary>
        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}
