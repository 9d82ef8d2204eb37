/*
 * Lets subclasses run SQL against a SQLite file under the configuration folder, opening a fresh
 * connection for each statement and closing it afterwards. A missing file is made from the
 * schema shipped in the assembly (virtualrgi.sql). Initialize empties the
 * HistoricConnection table. The connection string is static, so every instance and subclass shares
 * it, and each thread has its own connection.
 */
using System;
using System.Data.SQLite;
using Fenrilio.Virtual.TORMENEX.util;
using System.IO;

namespace Fenrilio.Virtual.TORMENEX.controllers.data
{
    public class DataBase
    {
        /// <summary>
        /// Replaced on every GetConnection call, and set to null when opening fails, which
        /// ExecuteQuery checks. One per thread, so that the relay's threads and the web API's
        /// don't close each other's connection.
        /// </summary>
        [ThreadStatic]
        protected static SQLiteConnection connection;
        private static string connectionString = "";

        /// <summary>
        /// Each new instance rewrites the shared connection string. The file is expected at
        /// Data\virtualrgi.db under ConfigurationPath, and is made there when missing.
        /// </summary>
        public DataBase()
        {
            string path = Util.ConfigurationPath;
            // The native SQLite library takes the path as it is, so it gets this system's separators.
            path = Path.Combine(path, @"Data\virtualrgi.db").Replace('\\', Path.DirectorySeparatorChar);
            connectionString = string.Format("Data Source = {0}; Version = 3; New = False; Compress = True;", path);

            if (!File.Exists(path))
            {
                CreateDataBase(path);
            }
        }

        private static void CreateDataBase(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var reader = new StreamReader(typeof(DataBase).Assembly.GetManifestResourceStream("virtualrgi.sql")))
                using (var newConnection = new SQLiteConnection(connectionString))
                {
                    newConnection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(reader.ReadToEnd(), newConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception) { }
        }
        public void Initialize()
        {
            // Removes every row of HistoricConnection.
            string query = "delete from HistoricConnection";
            ExecuteQuery(query);
        }

        #region DB methods

        /// <summary>
        /// Setup SQLite connection
        /// </summary>
        protected void GetConnection()
        {
            // Any exception while creating or opening leaves connection null instead of
            // propagating. The catches run from most derived to least, as C# requires, though all
            // three do the same thing.
            try
            {
                connection = new SQLiteConnection(connectionString);
                connection.Open();
            }
            catch (System.AccessViolationException) { connection = null; }
            catch (System.SystemException) { connection = null; }
            catch (Exception) { connection = null; }
        }

        /// <summary>
        /// Returns true only when the statement ran and the connection closed normally. It returns
        /// false when no connection could be opened or when the command threw.
        /// </summary>
        protected bool ExecuteQuery(string query)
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
                else
                    return false;
            }
            catch (System.AccessViolationException)
            {
                try
                {
                    // After a failure the connection is still closed. Only an
                    // AccessViolationException from Close is swallowed; any other exception from
                    // Close leaves this method.
                    connection.Close();
                }
                catch (System.AccessViolationException) { }
                return false;
            }
            catch (System.SystemException)
            {
                try
                {
                    connection.Close();
                }
                catch (System.AccessViolationException) { }
                return false;
            }
            catch (Exception)
            {
                try
                {
                    connection.Close();
                }
                catch (System.AccessViolationException) { }
                return false;
            }
        }
        #endregion
    }
}
