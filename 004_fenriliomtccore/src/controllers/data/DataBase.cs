/*
 * Reads and writes daily attendance rows in SQL Server. Each public method opens a fresh
 * connection through GetConnection, runs one command and closes it, so no connection stays open
 * between calls. One instance must not be used by two threads at once, since every call replaces
 * and closes the single connection field. Writes go through ExecuteQuery and return true or false.
 * The two readers return a default value when the connection fails, no row matches or the query
 * throws. Failures are reported through logging or console output and the return value.
 */
#region

using System;
using System.Data.SqlClient;
using System.Linq;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.log;

#endregion

namespace fenrilio.mtc.core.controllers.data
{
    public class DataBase
    {
        /// <summary>
        /// Replaced on every call by GetConnection and set to null when opening fails; every caller
        /// checks for null before using it.
        /// </summary>
        private SqlConnection connection;
        private string connectionString = "";

        /// <summary>
        /// Closes any previous connection, ignoring errors from that step, then opens a new one. On
        /// any failure it logs and leaves connection null, which ExecuteQuery and the readers treat
        /// as a reason to skip their query.
        /// </summary>
        private void GetConnection()
        {
            try
            {
                connection?.Close();
            }
            catch (Exception)
            {
                /* */
            }

            // The three catch clauses act the same way. AccessViolationException comes before
            // SystemException because it derives from it.
            try
            {
                // The connection string is the SqlServerConnection setting of configuration.xml.
                connectionString = Configuration.Read().ServerConfig.SqlServerConnection;
                connection = new SqlConnection(connectionString);
                connection.Open();
            }
            catch (AccessViolationException ex)
            {
                connection = null;
                Log.WriteIfExists("Error: GetConnection", ex);
            }
            catch (SystemException ex)
            {
                connection = null;
                Log.WriteIfExists("Error: GetConnection", ex);
            }
            catch (Exception ex)
            {
                connection = null;
                Log.WriteIfExists("Error: GetConnection", ex);
            }
        }

        /// <summary>
        /// Runs one non-query on a fresh connection with the given parameters. True means
        /// ExecuteNonQuery returned, whatever the affected row count, so an update matching no row
        /// still gives true. False means the connection did not open or the command threw;
        /// SqlException derives from SystemException and lands in that branch.
        /// </summary>
        private bool ExecuteQuery(string query, params SqlParameter[] parameters)
        {
            try
            {
                GetConnection();
                if (connection != null)
                {
                    using (var cmd = new SqlCommand(query, connection))
                    {
                        cmd.Parameters.AddRange(parameters);
                        cmd.ExecuteNonQuery();
                    }
                    connection.Close();
                    return true;
                }

                return false;
            }
            catch (AccessViolationException e)
            {
                Console.WriteLine("AccessViolationException" + e.Message);
                try
                {
                    connection.Close();
                }
                catch (AccessViolationException)
                {
                    /* */
                }

                return false;
            }
            catch (SystemException e)
            {
                Console.WriteLine("SystemException" + e.Message);
                try
                {
                    connection.Close();
                }
                catch (AccessViolationException)
                {
                    /* */
                }

                return false;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception" + exception.Message);
                try
                {
                    connection.Close();
                }
                catch (AccessViolationException)
                {
                    /* */
                }

                return false;
            }
        }

        /// <summary>
        /// Returns today's attendance row for the person, joined with tbl_Personal for the name, or
        /// null when there is none or the connection fails. Today comes from the server's GETDATE()
        /// and is matched by day, month and year, so the time part of Fecha does not matter.
        /// </summary>
        public Assistance GetAssistance(int personalID)
        {
            Assistance assistance = null;
            try
            {
                GetConnection();
                if (connection != null)
                {
                    var query = $"select AsistenciaID, PersonalID, Nombre, Fecha, EstadoID, HoraEntrada, HoraSalida, Observacion, ModoEntrada, ModoSalida from tbl_Asistencia a " +
                        $"left join tbl_Personal p on a.PersonalID = p.idPersonal " +
                        $"where DAY(Fecha) = DAY(GETDATE()) and MONTH(Fecha) = MONTH(GETDATE()) and YEAR(Fecha) = YEAR(GETDATE()) and a.PersonalID = {personalID}";

                    using (var cmd = new SqlCommand(query, connection))
                    {
                        using (var sqlDataReader = cmd.ExecuteReader())
                        {
                            // When several rows match, each overwrites the previous one, so the
                            // last row read wins. Null text columns become empty strings, and a
                            // mode still NULL (the exit of an entry-only row) reads as Unknown.
                            while (sqlDataReader.Read())
                            {
                                assistance = new Assistance
                                {
                                    Id = Convert.ToInt32(sqlDataReader["AsistenciaID"]),
                                    EmployeeId = Convert.ToInt32(sqlDataReader["PersonalID"]),
                                    EmployeeName = Convert.ToString(sqlDataReader["Nombre"]),
                                    AssistanceDate = Convert.ToDateTime(sqlDataReader["Fecha"]).ToString("dd/MM/yyyy"),
                                    StateId = Convert.ToInt32(sqlDataReader["EstadoId"]),
                                    EntryHour = Convert.ToString(sqlDataReader["HoraEntrada"]),
                                    ExitHour = Convert.ToString(sqlDataReader["HoraSalida"]),
                                    Observation = Convert.ToString(sqlDataReader["Observacion"]),
                                    EntryMode = sqlDataReader["ModoEntrada"] is DBNull ? RegisterMode.Unknown : (RegisterMode)Convert.ToInt32(sqlDataReader["ModoEntrada"]),
                                    ExitMode = sqlDataReader["ModoSalida"] is DBNull ? RegisterMode.Unknown : (RegisterMode)Convert.ToInt32(sqlDataReader["ModoSalida"])
                                };
                            }

                            sqlDataReader.Close();
                        }
                    }

                    connection.Close();
                }
            }
            catch (SystemException ex)
            {
                Log.WriteIfExists("Error: GetAssistance", ex);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetAssistance", ex);
            }
            finally
            {
                // Runs even after a failed read; closing an already closed SqlConnection has no
                // effect.
                connection?.Close();
            }

            return assistance;
        }

        /// <summary>
        /// Inserts an entry row for the employee with state 1, entry mode 8 and no exit data. Null
        /// AssistanceDate, Observation or EntryHour values are sent as empty strings, and the mode
        /// goes as a byte, so SqlParameter types it as tinyint.
        /// </summary>
        public bool AddAssistance(Assistance assistance)
        {
            try
            {
                var query = "insert into tbl_Asistencia (PersonalID, Fecha, EstadoID, Observacion, HoraEntrada, ModoEntrada) " +
                    "values (@employeeId, @assistanceDate, @state, @observation, @entryHour, @mode)";

                return ExecuteQuery(query,
                    new SqlParameter("@employeeId", assistance.EmployeeId),
                    new SqlParameter("@assistanceDate", (object)assistance.AssistanceDate ?? ""),
                    new SqlParameter("@state", (int)AssistanceState.Presented),
                    new SqlParameter("@observation", (object)assistance.Observation ?? ""),
                    new SqlParameter("@entryHour", (object)assistance.EntryHour ?? ""),
                    new SqlParameter("@mode", (byte)RegisterMode.RfidCard));
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AddAssistance", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Writes state, exit hour and exit mode to one row. Enum values and exitHour go into the
        /// text as plain integers, so an id of 12 gives the condition AsistenciaID = 12. True does
        /// not prove that a row changed.
        /// </summary>
        public bool UpdateOutgoingAssistance(int id, AssistanceState state, RegisterMode mode, int exitHour)
        {
            try
            {
                var query = $"update tbl_Asistencia set EstadoID = {(int)state}, HoraSalida = {exitHour}, ModoSalida = {(int)mode} where AsistenciaID = {id}";
                return ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: UpdateAssistanceState", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Mirrors UpdateOutgoingAssistance for the HoraEntrada and ModoEntrada columns.
        /// </summary>
        public bool UpdateIncomingAssistance(int id, AssistanceState state, RegisterMode mode, int entryHour)
        {
            try
            {
                var query = $"update tbl_Asistencia set EstadoID = {(int)state}, HoraEntrada = {entryHour}, ModoEntrada = {(int)mode} where AsistenciaID = {id}";
                return ExecuteQuery(query);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: UpdateAssistanceState", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns the TipoCA of the base the person is linked to through tbl_BasesPersonal.
        /// FingerPrintReader is returned when no link exists or the lookup fails, and with several
        /// linked bases the last row read decides.
        /// </summary>
        public TypeCA GetTypeCA(int idPersonal)
        {
            var tipoCA = TypeCA.FingerPrintReader;
            try
            {
                GetConnection();
                if (connection != null)
                {
                    var query = $"select TipoCA from tbl_Bases b " +
                        $"inner join tbl_BasesPersonal pb on pb.BaseID = b.BaseID and pb.PersonalID = {idPersonal}";

                    using (var cmd = new SqlCommand(query, connection))
                    {
                        using (var sqlDataReader = cmd.ExecuteReader())
                        {
                            while (sqlDataReader.Read())
                            {
                                tipoCA = (TypeCA)Convert.ToInt32(sqlDataReader["TipoCA"]);
                            }

                            sqlDataReader.Close();
                        }
                    }

                    connection.Close();
                }
            }
            catch (AccessViolationException ex)
            {
                Log.WriteIfExists("Error: GetTypeCA", ex);
                connection.Close();
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetTypeCA", ex);
                connection.Close();
            }

            return tipoCA;
        }
    }
}
