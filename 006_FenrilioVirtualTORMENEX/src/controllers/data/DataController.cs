/*
 * Reads and writes the service's SQLite store: one service configuration row, users, slaves, a
 * connection history and a license key. Read methods call GetConnection, run one query on the
 * inherited connection member and close it before returning. Writes go through
 * ExecuteParameterQuery or the inherited ExecuteQuery. The user, slave and history writes first
 * call a read method to test whether the record exists. Callers see failures only as a false
 * result or as an empty or partly filled object.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Fenrilio.Virtual.TORMENEX.controllers.data.model;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.interfaces;

namespace Fenrilio.Virtual.TORMENEX.controllers.data
{
    /// <summary>
    /// Implements IDataSql on top of DataBase, which supplies GetConnection, ExecuteQuery and the
    /// connection member. Every method here reuses that one member, so each opens it, uses it and
    /// closes it before returning.
    /// </summary>
    public class DataController: DataBase, IDataSql
    {
        /// <summary>
        /// Obtiene la configuración del servicio
        /// </summary>
        /// <returns></returns>
        public ServiceConfig GetServiceConfig()
        {
            // Starts with empty MasterConfig and SlaveConfig objects and Configured false, so a
            // missing row still returns a usable object.
            var config = new ServiceConfig();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand query = new SQLiteCommand("select MstTcpPort, MstComPortName, MstConnType, MstInactTO, SlvTcpPort, SlvRespTO, SlvInactTO, SlvMaxConn from ServiceConfiguration", connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            // Set from HasRows before any column is read, so if a later GetInt32
                            // throws, Configured can be true while the fields keep their defaults.
                            config.Configured = reader.HasRows;

                            // Each row overwrites the same fields, so with several rows the last
                            // one read wins; AddServiceConfig deletes before inserting, which
                            // keeps the table at one row.
                            while (reader.Read())
                            {
                                // Ordinals follow the select list, from 0 for MstTcpPort to 7 for
                                // SlvMaxConn; reordering the query's columns means renumbering
                                // these reads.
                                config.MasterConfig.TcpPort = reader.GetInt32(0);
                                config.MasterConfig.ComPortName = reader.GetString(1);
                                config.MasterConfig.MasterConnection = reader.GetString(2);
                                config.MasterConfig.InactiveTimeOut = reader.GetInt32(3);
                                config.SlaveConfig.TcpPort = reader.GetInt32(4);
                                config.SlaveConfig.ResponseTimeOut = reader.GetInt32(5);
                                config.SlaveConfig.InactiveTimeOut = reader.GetInt32(6);
                                config.SlaveConfig.MaxConn = reader.GetInt32(7);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.SystemException)
            {
                connection.Close();
            }
            catch (Exception)
            {
                connection.Close();
            }

            return config;
        }

        /// <summary>
        /// Agrega configuración del servicio
        /// </summary>
        /// <param name="config">Objeto de configuración del servicio</param>
        /// <returns></returns>
        public bool AddServiceConfig(ServiceConfig config)
        {
            try
            {
                // Empties the table so the insert below leaves a single row; the insert is
                // attempted whatever this call returns.
                DeleteServiceConfig();

                // Integer fields are written straight into the SQL text and the two strings go in
                // as named parameters; e.g. a TcpPort of 5000 becomes the literal 5000 in the
                // values list.
                string sql = string.Format(@"insert into ServiceConfiguration ( MstTcpPort, MstComPortName, MstConnType, MstInactTO, SlvTcpPort, SlvRespTO, SlvInactTO, SlvMaxConn)
                                               values({0}, @comPortName, @masterConnection, {1}, {2}, {3}, {4}, {5})",
                                               config.MasterConfig.TcpPort,
                                               config.MasterConfig.InactiveTimeOut,
                                               config.SlaveConfig.TcpPort,
                                               config.SlaveConfig.ResponseTimeOut,
                                               config.SlaveConfig.InactiveTimeOut,
                                               config.SlaveConfig.MaxConn
                                               );

                // A database error thrown from ExecuteParameterQuery lands in the catch below and
                // becomes false.
                return ExecuteParameterQuery(sql,
                                             Parameter("@comPortName", config.MasterConfig.ComPortName),
                                             Parameter("@masterConnection", config.MasterConfig.MasterConnection));
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Elimina la configuración del servico
        /// </summary>
        /// <returns></returns>
        public bool DeleteServiceConfig()
        {
            try
            {
                string sql = "delete from ServiceConfiguration";

                // Removes every configuration row and passes ExecuteQuery's result straight back.
                return ExecuteQuery(sql);
            }
            catch (Exception)
            {
                if (connection != null)
                {
                    connection.Close();
                }

                return false;
            }
        }

        /// <summary>
        /// Obtiene la información de un usuario específico
        /// </summary>
        /// <param name="userName">Nombre del usuario</param>
        /// <returns></returns>
        public UserInfo GetUser(string userName)
        {
            // When no row matches, this empty UserInfo is returned; AddUser, UpdateUser and
            // DeleteUser treat an empty UserName as "no such user".
            var user = new UserInfo();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand query = new SQLiteCommand("select name, password, role from User where name = @name", connection))
                    {
                        query.Parameters.Add(Parameter("@name", userName));

                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            // Matches on name only; if several rows shared a name, the last one
                            // read would fill the object.
                            while (reader.Read())
                            {
                                user.UserName = reader.GetString(0);
                                user.Password = reader.GetString(1);
                                // The stored integer is cast to UserRole without a range check, so
                                // any number comes back as a UserRole value even if no member has
                                // it.
                                user.Role = (UserRole)reader.GetInt32(2);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                // Closes again on every path, so an exception in the middle of the read still
                // leaves the connection closed.
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return user;
        }

        /// <summary>
        /// Obtiene la lista de usuarios
        /// </summary>
        /// <returns></returns>
        public List<UserInfo> GetUsers()
        {
            // An empty list can mean no users or a failed read, because every exception is
            // swallowed below.
            var users = new List<UserInfo>();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand query = new SQLiteCommand("select name, password, role from User", connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                UserInfo user = new UserInfo();

                                user.UserName = reader.GetString(0);
                                user.Password = reader.GetString(1);
                                user.Role = (UserRole)reader.GetInt32(2);

                                users.Add(user);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return users;
        }

        /// <summary>
        /// Agrega un usuario
        /// </summary>
        /// <param name="userName">Nombre del usuario</param>
        /// <param name="password">Contraseña</param>
        /// <param name="role">Rol del usuario</param>
        /// <returns></returns>
        public bool AddUser(string userName, string password, UserRole role)
        {
            try
            {
                // GetUser opens and closes the connection on its own; a non-empty UserName means
                // the name is already taken.
                string currentUser = GetUser(userName).UserName;

                if (!string.IsNullOrEmpty(currentUser))
                {
                    // Thrown only to reach the catch below, so a duplicate name makes the method
                    // return false.
                    throw new Exception("El usuario ya existe en el sistema.");
                }

                // The role goes into the SQL as its integer value; e.g. a role with numeric value
                // 2 gives values (@name, @password, 2).
                string sql = string.Format("insert into User (name, password, role) values (@name, @password, {0})", (int)role);

                return ExecuteParameterQuery(sql, Parameter("@name", userName), Parameter("@password", password));
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Actualiza un usuario
        /// </summary>
        /// <param name="userName">Nombre del usuario</param>
        /// <param name="password">Contraseña</param>
        /// <param name="role">Rol del usuario</param>
        /// <returns></returns>
        public bool UpdateUser(string userName, string password, UserRole role)
        {
            try
            {
                // An empty UserName from GetUser means no row, so an update never creates a user.
                string currentUser = GetUser(userName).UserName;

                if (string.IsNullOrEmpty(currentUser))
                {
                    throw new Exception("El usuario no existe en el sistema.");
                }

                string sql = string.Format("update User set password = @password, role = {0} where name = @name", (int)role);

                return ExecuteParameterQuery(sql, Parameter("@password", password), Parameter("@name", userName));
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Elimina un usuario
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public bool DeleteUser(string userName)
        {
            try
            {
                // Same existence test as UpdateUser, so deleting a missing name returns false
                // rather than true.
                string currentUser = GetUser(userName).UserName;

                if (string.IsNullOrEmpty(currentUser))
                {
                    throw new Exception("El usuario no existe en el sistema.");
                }

                string sql = "delete from User where name = @name";

                return ExecuteParameterQuery(sql, Parameter("@name", userName));
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Looks up one slave by number. When nothing matches, the returned SlaveInfo keeps its
        /// initial values, and AddSlave, UpdateSlave and DeleteSlave read its Number to decide
        /// whether the slave exists.
        /// </summary>
        public SlaveInfo GetSlave(int number)
        {
            var slave = new SlaveInfo();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    // The number is formatted into the SQL as a quoted literal; e.g. 7 becomes
                    // where number = '7'.
                    using (SQLiteCommand query = new SQLiteCommand(string.Format("select number, description, active from Slave where number = '{0}'", number), connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                slave.Number = reader.GetInt32(0);
                                slave.Description = reader.GetString(1);
                                // Read with GetBoolean; AddSlave and UpdateSlave store the flag as
                                // 1 or 0.
                                slave.Active = reader.GetBoolean(2);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return slave;
        }

        public List<SlaveInfo> GetSlaves()
        {
            var slaves = new List<SlaveInfo>();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    // Sorted by number, so callers get slaves in ascending order.
                    using (SQLiteCommand query = new SQLiteCommand("select number, description, active from Slave order by number", connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                SlaveInfo slave = new SlaveInfo();

                                slave.Number = reader.GetInt32(0);
                                slave.Description = reader.GetString(1);
                                slave.Active = reader.GetBoolean(2);

                                slaves.Add(slave);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return slaves;
        }

        public bool AddSlave(int number, string description, bool active)
        {
            try
            {
                SlaveInfo slave = GetSlave(number);
                // A non-negative Number counts as an existing slave, so a new number passes only
                // if a SlaveInfo that GetSlave did not fill has a negative Number.
                if (slave.Number >= 0)
                {
                    throw new Exception("El esclavo ya existe en el sistema.");
                }

                // Number and the active flag go into the SQL text and only the description is a
                // parameter; e.g. number 3 with active true gives values ('3', @description, 1).
                string sql = string.Format("insert into Slave (number, description, active) values ('{0}', @description, {1})", number, active ? 1 : 0);

                return ExecuteParameterQuery(sql, Parameter("@description", description));
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        public bool UpdateSlave(int number, string description, bool active)
        {
            try
            {
                SlaveInfo slave = GetSlave(number);
                // The inverse of AddSlave's test: a negative Number means GetSlave found no row,
                // and the method returns false.
                if (slave.Number < 0)
                {
                    throw new Exception("El esclavo no existe en el sistema.");
                }


                string sql = string.Format("update Slave set description = @description, active = {0} where number = {1}", active ? 1 : 0, number);

                return ExecuteParameterQuery(sql, Parameter("@description", description));
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        public bool DeleteSlave(int number)
        {
            try
            {
                SlaveInfo slave = GetSlave(number);
                if (slave.Number < 0)
                {
                    throw new Exception("El esclavo no existe en el sistema.");
                }

                // Uses ExecuteQuery because the statement has no parameters.
                string sql = string.Format("delete from Slave where number = '{0}'", number);

                return ExecuteQuery(sql);
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns every history row stored under one connection id.
        /// </summary>
        public List<SlaveConnection> GetSlaveConnections(Guid id)
        {
            var historics = new List<SlaveConnection>();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    // The left join keeps history rows whose slaveId has no Slave row, and ifnull
                    // turns their description into an empty string so column 1 is always text. The
                    // Guid is formatted in its default hyphenated form, the same form
                    // AddSlaveConnection writes.
                    using (SQLiteCommand query = new SQLiteCommand(string.Format("select slaveId, ifnull(s.description, '') description, ipAddress, connectionDate, lastConnectionDate, comment from HistoricConnection " +
                                                                                 " left join Slave s on s.number = slaveId where connectionId = '{0}'", id), connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                SlaveConnection historic = new SlaveConnection();

                                historic.SlaveId = reader.GetInt32(0);
                                historic.Description = reader.GetString(1);
                                historic.IpAddress = reader.GetString(2);
                                // Dates come back as the strings AddSlaveConnection and
                                // UpdateSlaveConnection stored.
                                historic.ConnectionDate = reader.GetString(3);
                                historic.LastConnectionDate = reader.GetString(4);
                                historic.Comment = reader.GetString(5);

                                historics.Add(historic);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return historics;
        }

        public List<SlaveConnection> GetSlaveConnections()
        {
            var historics = new List<SlaveConnection>();

            try
            {
                GetConnection();

                if (connection != null)
                {
                    // Same columns and join as the overload above, but across all connection ids
                    // and sorted by slaveId.
                    using (SQLiteCommand query = new SQLiteCommand("select slaveId, ifnull(s.description, '') description, ipAddress, connectionDate, lastConnectionDate, comment from HistoricConnection " +
                                                                   "left join Slave s on s.number = slaveId order by slaveId", connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                SlaveConnection historic = new SlaveConnection();

                                historic.SlaveId = reader.GetInt32(0);
                                historic.Description = reader.GetString(1);
                                historic.IpAddress = reader.GetString(2);
                                historic.ConnectionDate = reader.GetString(3);
                                historic.LastConnectionDate = reader.GetString(4);
                                historic.Comment = reader.GetString(5);

                                historics.Add(historic);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return historics;
        }

        public bool AddSlaveConnection(Guid id, int slaveId, string ipAddress, string connectionDate, string comment)
        {
            try
            {
                // Only a slave that GetSlave reports as Active gets a history row; otherwise the
                // method returns true without writing anything.
                var slave = GetSlave(slaveId);
                string sql = "";
                if (slave.Active)
                {
                    // connectionDate fills both date columns, so a new row starts with equal
                    // connection and last-connection dates.
                    sql = string.Format("insert into HistoricConnection (slaveId, connectionId, ipAddress, connectionDate, lastConnectionDate, comment) values ({0}, '{1}', @ipAddress, @connectionDate, @connectionDate, @comment)",
                                                slaveId, id);

                    return ExecuteParameterQuery(sql,
                                                 Parameter("@ipAddress", ipAddress),
                                                 Parameter("@connectionDate", connectionDate),
                                                 Parameter("@comment", comment));
                }

                return true;
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        public bool UpdateSlaveConnection(int slaveId, string ipAddress, string lastConnectionDate, string comment)
        {
            try
            {
                // Loads every history row just to check that this slave has at least one; with
                // none, the update returns false.
                bool exist = GetSlaveConnections().FirstOrDefault(s => s.SlaveId == slaveId) != null;
                if (!exist)
                {
                    throw new Exception("El histórico no existe en el sistema.");
                }

                // The where clause matches slaveId only, so every history row of that slave, under
                // any connection id, gets the new address, date and comment.
                string sql = string.Format("update HistoricConnection set ipAddress = @ipAddress, lastConnectionDate = @lastConnectionDate, comment = @comment where slaveId = '{0}'",
                                           slaveId);

                return ExecuteParameterQuery(sql,
                                             Parameter("@ipAddress", ipAddress),
                                             Parameter("@lastConnectionDate", lastConnectionDate),
                                             Parameter("@comment", comment));
            }
            catch (System.AccessViolationException)
            {
                return false;
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        public bool DeleteSlaveConnection(Guid id)
        {
            try
            {
                // Returns false when the id has no rows; otherwise every row with that connection
                // id is removed together.
                if (GetSlaveConnections(id).Count == 0)
                {
                    throw new Exception("El histórico no existe en el sistema.");
                }

                string sql = string.Format("delete from HistoricConnection where connectionId = '{0}'", id);

                return ExecuteQuery(sql);
            }
            catch (Exception)
            {
                connection.Close();
                return false;
            }
        }

        public bool SetProductKey(string code, string key)
        {
            try
            {
                // Empties License so the insert leaves one key row; as in AddServiceConfig, the
                // insert runs whatever the delete returns.
                DeleteProductKey();

                string sql = "insert into License (ActCode, ProdKey) values(@code,@key)";

                return ExecuteParameterQuery(sql, Parameter("@code", code), Parameter("@key", key));

            }
            catch
            {
                connection.Close();
                return false;
            }
        }

        public string GetProductKey()
        {
            // Stays empty when License has no row or the read fails; with several rows, the last
            // one read is returned.
            string key = "";

            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand query = new SQLiteCommand("select ProdKey from License", connection))
                    {
                        using (SQLiteDataReader reader = query.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                key = reader.GetString(0);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (System.AccessViolationException)
            {

            }
            catch (System.SystemException)
            {


            }
            catch (Exception)
            {

            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return key;
        }

        public bool DeleteProductKey()
        {
            try
            {
                // With no arguments and no braces, string.Format returns the text unchanged.
                string sql = string.Format("delete from License");

                return ExecuteQuery(sql);
            }
            catch
            {
                if( connection != null)
                {
                    connection.Close();
                }

                return false;
            }
        }

        /// <summary>
        /// Ejecuta una sentencia con parámetros
        /// </summary>
        /// <param name="sql">Sentencia</param>
        /// <param name="parameters">Parámetros de la sentencia</param>
        /// <returns></returns>
        private bool ExecuteParameterQuery(string sql, params SQLiteParameter[] parameters)
        {
            // Shared write path: it returns false only when no connection is available, otherwise
            // runs the statement and closes. Exceptions are not caught here but reach the caller's
            // catch, and true means the statement ran, not that any row changed.
            GetConnection();

            if (connection == null)
            {
                return false;
            }

            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                // Parameters bind by name, so the order callers pass them in does not matter.
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }

            connection.Close();

            return true;
        }

        /// <summary>
        /// Stores null as an empty string; e.g. AddSlave with a null description writes '' into the
        /// description column.
        /// </summary>
        private static SQLiteParameter Parameter(string name, string value)
        {
            return new SQLiteParameter(name, value ?? string.Empty);
        }
    }
}
