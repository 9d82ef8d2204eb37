/*
 * SQLite base of DataController: a fresh connection per call to Data/mtc.db under
 * Utils.ConfigurationPath, closed by the caller and kept afterwards (LocalStatusMonitor checks
 * that it is closed). One DataController serves several threads (timer, serial port, terminal
 * server), so each thread keeps its own: no call opens, uses or closes another thread's. A
 * machine without the file gets it on first use, built from the schema.sql shipped in this
 * assembly. The SQL Server attendance methods come from DataBase.
 */
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.log;
using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;

namespace fenrilio.mtc.core.controllers.data
{
    public class DataBaseLite : DataBase, IDataBase
    {
        private static readonly object sync = new object();

        private readonly ThreadLocal<SQLiteConnection> connections =
            new ThreadLocal<SQLiteConnection>(() => new SQLiteConnection(ConnectionString(DataBasePath)));

        protected SQLiteConnection connection
        {
            get { return connections.Value; }
            set { connections.Value = value; }
        }

        public SQLiteConnection Connection
        {
            get { return connection; }
        }

        public static string DataBasePath
        {
            get { return Path.Combine(Utils.ConfigurationPath, "Data", "mtc.db"); }
        }

        #region DB methods

        public void GetConnection()
        {
            try
            {
                CreateIfMissing();
                connection = new SQLiteConnection(ConnectionString(DataBasePath));
                connection.Open();
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetConnection", ex);
                connection = null;
            }
        }

        /// <summary>
        /// True when the statement ran; false when no connection opened or the statement failed.
        /// </summary>
        public bool ExecuteQuery(string query)
        {
            try
            {
                GetConnection();
                if (connection != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    connection.Close();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ExecuteQuery", ex);
                connection?.Close();
                return false;
            }
        }

        private static string ConnectionString(string path)
        {
            return string.Format("Data Source = {0}; Version = 3; New = False; Compress = True;", path);
        }

        /// <summary>
        /// Builds the database beside its place and moves it in once the schema has run, so no
        /// process ever opens a file without tables.
        /// </summary>
        private static void CreateIfMissing()
        {
            string path = DataBasePath;
            if (File.Exists(path))
                return;
            lock (sync)
            {
                if (File.Exists(path))
                    return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string newPath = path + "." + Guid.NewGuid().ToString("N");
                string schema;
                using (var reader = new StreamReader(typeof(DataBaseLite).Assembly.GetManifestResourceStream("fenrilio.mtc.core.schema.sql")))
                {
                    schema = reader.ReadToEnd();
                }
                using (var newConnection = new SQLiteConnection(ConnectionString(newPath)))
                {
                    newConnection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(schema, newConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                try
                {
                    File.Move(newPath, path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another process created it first.
                }
                finally
                {
                    File.Delete(newPath);
                }
            }
        }
        #endregion
    }
}
