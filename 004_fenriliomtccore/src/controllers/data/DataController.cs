/*
 * Stores and reads the SQLite data for register entries with temperatures and conditions, users
 * keyed by RFID, devices with temperature thresholds, a first-in first-out buffer of request
 * frames, and a local status row. Every statement is built by string interpolation, with text
 * values passed through EscapeSql. Writes go through the inherited ExecuteQuery. Reads call
 * GetConnection, walk a SQLiteDataReader by column ordinal and close the shared connection when
 * done. Register dates are kept as "dd-MM-yyyy HH:mm:ss" text, so day filters use LIKE on that
 * text and readers parse it with the es-AR culture, which they set on the current thread. Errors
 * are logged and turned into false, null, -1 or an empty or partial list instead of being thrown.
 */
using fenrilio.mtc.core.command.enums;
using fenrilio.mtc.core.configuration;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.controllers.tcp.enums;
using fenrilio.mtc.core.enums;
using fenrilio.mtc.core.interfaces;
using fenrilio.mtc.core.log;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace fenrilio.mtc.core.controllers.data
{
    /// <summary>
    /// Every method uses the one inherited connection field, opening it through GetConnection or
    /// ExecuteQuery and closing it when finished, so no method leaves it open for the next one.
    /// </summary>
    public class DataController : DataBaseLite, IDataSql, IBufferDataSql, ILocalDataStSql
    {
        /// <summary>
        /// Doubles each single quote, so a name like O'Neil becomes O''Neil and stays inside one
        /// quoted SQL literal. The caller still has to put the quotes around the result.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value)?.Replace("'", "''");
        }

        /// <summary>
        /// Returns whatever ExecuteQuery reports. Any exception is logged and printed, the
        /// connection is closed and false comes back. This includes Convert.ToInt64 failing on a
        /// non-numeric person Id.
        /// </summary>
        public bool AddRegister(Person person)
        {
            try
            {
                // PersonId, RegType and CondType go in as unquoted numbers. RegDate goes in as
                // dd-MM-yyyy HH:mm:ss text, which is the layout the today filters match with LIKE
                // and the readers parse day-first.
                string sql = $"insert into " +
                             $"Register (PersonId, PersonName, RegDate, RegType, Temperature, EnvTemperature, CondType, Document, VisitReason) " +
                             $"values ({Convert.ToInt64(person.Id.ToString())}, '{EscapeSql(person.Name)}', '{EscapeSql(person.Date.ToString("dd-MM-yyyy HH:mm:ss"))}', {person.RegType.ToString()}, " +
                             $"'{EscapeSql(person.Temperature)}', '{EscapeSql(person.EnvTemperature)}', {person.CondType.ToString()}, '{EscapeSql(person.Document)}', '{EscapeSql(person.VisitReason)}')";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: AddRegister", accVioEx);
                Console.WriteLine(accVioEx.Message);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AddRegister", ex);
                Console.WriteLine(ex.Message);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Reads every Register row, with no filter or ORDER BY, so row order is whatever SQLite
        /// returns. If an error happens mid-read, the rows mapped so far are still returned.
        /// </summary>
        public List<Person> GetRegisterList()
        {
            List<Person> regList = new List<Person>();
            try
            {
                // Opens the inherited connection. If it stays null, the query is skipped and an
                // empty list is returned.
                GetConnection();

                if (connection != null)
                {
                    // The column order here fixes the ordinals used below: 0 PersonId, 1
                    // PersonName, 2 RegDate, 3 RegType, 4 Temperature, 5 EnvTemperature, 6
                    // CondType, 7 Document, 8 VisitReason.
                    using (SQLiteCommand command = new SQLiteCommand("select PersonId, PersonName, RegDate, RegType, Temperature, EnvTemperature, CondType, Document, VisitReason from Register", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Must run before Convert.ToDateTime below, so the stored
                                // "dd-MM-yyyy" text is parsed day-first. The culture stays on the
                                // calling thread after the method returns and affects later
                                // parsing and formatting there.
                                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                // The stored integer is cast to the enum without a range check,
                                // and GetEnumDescription then turns it into display text.
                                int regType = reader.GetInt32(3);
                                RegisterType regTypeName = (RegisterType)regType;

                                int cond = reader.GetInt32(6);
                                TempCondition condName = (TempCondition)cond;

                                // GetString throws on a NULL or non-text column, so the empty
                                // default is kept for rows without a document.
                                string document = "";
                                try
                                {
                                    document = reader.GetString(7);
                                }
                                catch { }

                                // Same fallback for a missing visit reason.
                                string visRsn = "";
                                try
                                {
                                    visRsn = reader.GetString(8);
                                }
                                catch
                                { }

                                // Builds display text with slashes. For example, a stored value
                                // with day 05, month 03 and time 14:07:09 becomes 05/03/yyyy
                                // 14:07:09.
                                string strDate = Convert.ToDateTime(reader.GetString(2)).ToString("dd/MM/yyyy HH:mm:ss");

                                // A NULL name shows as "-" instead of aborting the row.
                                string name = "-";
                                try
                                {
                                    name = reader.GetString(1);
                                }
                                catch { }

                                // Id is the 64-bit PersonId turned into text. Date parses the same
                                // RegDate text again under the es-AR culture set above.
                                Person reg = new Person()
                                {
                                    Id = Convert.ToString(reader.GetInt64(0)),
                                    Name = name,
                                    Date = Convert.ToDateTime(reader.GetString(2)),
                                    Register = Utils.GetEnumDescription(regTypeName),
                                    RegType = regType,
                                    Temperature = reader.GetString(4),
                                    EnvTemperature = reader.GetString(5),
                                    Condition = Utils.GetEnumDescription(condName),
                                    CondType = cond,
                                    Document = document,
                                    VisitReason = visRsn,
                                    StrDate = strDate
                                };
                                regList.Add(reg);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                // AccessViolationException is caught first because it derives from
                // SystemException. All three handlers only log, so the caller sees the rows read
                // so far.
                Log.WriteIfExists("Error: GetRegisterList", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetRegisterList", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetRegisterList", ex);
            }
            finally
            {
                // Runs after success and after failure alike. The null guard matches the null
                // check after GetConnection.
                if (connection != null)
                    connection.Close();
            }
            return regList;
        }

        /// <summary>
        /// Reads only PersonId, RegDate and CondType from every Register row. The date-range
        /// overload and the statistics build on this.
        /// </summary>
        public List<ConditionInfo> GetTempConditionList()
        {
            List<ConditionInfo> infoList = new List<ConditionInfo>();
            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand("select PersonId, RegDate, CondType from Register", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt64(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Sets es-AR before the RegDate text is parsed, so dates read
                                // day-first. As above, the culture remains on the thread.
                                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                // CondType is ordinal 2 in this narrower select, not 6 as in the
                                // full register queries.
                                TempCondition condition = (TempCondition)reader.GetInt32(2);

                                ConditionInfo info = new ConditionInfo()
                                {
                                    PersonId = reader.GetInt64(0),
                                    RegDate = Convert.ToDateTime(reader.GetString(1)),
                                    Condition = condition
                                };
                                infoList.Add(info);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt64(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetTempConditionList", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetTempConditionList", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetTempConditionList", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return infoList;
        }

        /// <summary>
        /// Loads the whole table through the overload above, then filters and deduplicates in
        /// memory. On a read error, the partial or empty list flows through the same steps.
        /// </summary>
        public List<ConditionInfo> GetTempConditionList(DateTime dateFrom, DateTime dateTo)
        {
            List<ConditionInfo> all = GetTempConditionList();
            if (all.Count > 0)
            {
                // Both bounds are inclusive. A dateTo at midnight keeps only entries stamped
                // exactly at midnight of that day.
                all = all.Where(p => p.RegDate >= dateFrom && p.RegDate <= dateTo).ToList();

                if (all.Count > 0)
                {
                    // Keeps the first row for each PersonId and Condition pair. A person with
                    // three normal readings and one elevated reading yields two entries, so
                    // statistics count people per condition, not readings.
                    all = all.GroupBy(p => new { p.PersonId, p.Condition }).Select(g => g.First()).ToList();
                }
            }
            return all;
        }

        /// <summary>
        /// Same row mapping as GetRegisterList, but SQLite returns only rows whose RegDate text
        /// contains today's date.
        /// </summary>
        public List<Person> GetTodayRegisterList()
        {
            List<Person> regList = new List<Person>();
            try
            {
                GetConnection();

                if (connection != null)
                {
                    // Uses the dd-MM-yyyy layout that AddRegister writes. Inside the LIKE pattern
                    // it matches the date part of "dd-MM-yyyy HH:mm:ss".
                    string today = DateTime.Today.ToString("dd-MM-yyyy");
                    using (SQLiteCommand command = new SQLiteCommand($"select PersonId, PersonName, RegDate, RegType, Temperature, EnvTemperature, CondType, Document, VisitReason from Register where RegDate LIKE '%{today}%'", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Sets es-AR before parsing, so RegDate reads day-first, as in
                                // GetRegisterList.
                                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                int regType = reader.GetInt32(3);
                                RegisterType regTypeName = (RegisterType)regType;

                                int cond = reader.GetInt32(6);
                                TempCondition condName = (TempCondition)cond;

                                string document = "";
                                try
                                {
                                    document = reader.GetString(7);
                                }
                                catch { }

                                string visRsn = "";
                                try
                                {
                                    visRsn = reader.GetString(8);
                                }
                                catch
                                { }

                                // Display text with slashes, as in GetRegisterList.
                                string strDate = Convert.ToDateTime(reader.GetString(2)).ToString("dd/MM/yyyy HH:mm:ss");

                                string name = "-";
                                try
                                {
                                    name = reader.GetString(1);
                                }
                                catch { }

                                // Same mapping as GetRegisterList, including the "-" name and
                                // empty document and visit reason fallbacks.
                                Person reg = new Person()
                                {
                                    Id = Convert.ToString(reader.GetInt64(0)),
                                    Name = name,
                                    Date = Convert.ToDateTime(reader.GetString(2)),
                                    Register = Utils.GetEnumDescription(regTypeName),
                                    RegType = regType,
                                    Temperature = reader.GetString(4),
                                    EnvTemperature = reader.GetString(5),
                                    Condition = Utils.GetEnumDescription(condName),
                                    CondType = cond,
                                    Document = document,
                                    VisitReason = visRsn,
                                    StrDate = strDate
                                };
                                regList.Add(reg);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetRegisterList", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetRegisterList", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetRegisterList", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return regList;
        }

        /// <summary>
        /// Loads every register and filters in memory on the parsed Date, with both ends inclusive.
        /// Pass a dateTo of 23:59:59 to take in a whole final day.
        /// </summary>
        public List<Person> GetRegisterList(DateTime dateFrom, DateTime dateTo)
        {
            List<Person> allList = GetRegisterList();
            if (allList.Count > 0)
            {
                allList = allList.Where(p => p.Date >= dateFrom && p.Date <= dateTo).ToList();
            }
            return allList;
        }

        /// <summary>
        /// Returns today's register with the highest RegId. It returns null if nothing was
        /// registered today or the read fails.
        /// </summary>
        public Person GetLastRegister()
        {
            Person lastReg = null;
            try
            {
                GetConnection();

                if (connection != null)
                {
                    string today = DateTime.Today.ToString("dd-MM-yyyy");
                    // ORDER BY RegId DESC with LIMIT 1 yields at most one row, so the loop below
                    // assigns lastReg at most once. RegId is ordinal 7 in this select.
                    using (SQLiteCommand command = new SQLiteCommand($"select PersonId, PersonName, RegDate, RegType, Temperature, EnvTemperature, CondType, RegId from Register where RegDate LIKE '%{today}%' order by RegId desc LIMIT 1", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Sets es-AR before RegDate is parsed, as in the other readers.
                                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                // RegId is read as a 32-bit value.
                                int regId = reader.GetInt32(7);
                                RegisterType regTypeName = (RegisterType)reader.GetInt32(3);
                                TempCondition condName = (TempCondition)reader.GetInt32(6);

                                string strDate = Convert.ToDateTime(reader.GetString(2)).ToString("dd/MM/yyyy HH:mm:ss");

                                string name = "-";
                                try
                                {
                                    name = reader.GetString(1);
                                }
                                catch { }

                                // Id and TagId both come from PersonId, one as text and one as a
                                // number. GetEmpId looks users up by TagId. Document and
                                // VisitReason are not selected here and are not set.
                                lastReg = new Person()
                                {
                                    Id = Convert.ToString(reader.GetInt64(0)),
                                    TagId = reader.GetInt64(0),
                                    RegId = regId, // esto es el Id del registro en la tabla de base de datos
                                    Name = name,
                                    Date = Convert.ToDateTime(reader.GetString(2)),
                                    Register = Utils.GetEnumDescription(regTypeName),
                                    RegType = (int)regTypeName,
                                    Temperature = reader.GetString(4),
                                    EnvTemperature = reader.GetString(5),
                                    Condition = Utils.GetEnumDescription(condName),
                                    CondType = (int)condName,
                                    StrDate = strDate
                                };
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetLastRegister", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetLastRegister", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetLastRegister", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return lastReg;
        }

        /// <summary>
        /// Counts, for the calendar day of anyDay, the distinct people seen per condition. For
        /// example, if person 5 had two normal readings and one critical reading and person 9 had
        /// one normal reading, the result is Normal 2, Elevated 0, Critical 1.
        /// </summary>
        public RegTotal GetAnyDayStatistic(DateTime anyDay)
        {
            RegTotal total = new RegTotal();
            try
            {
                // Drops the time part so the range starts at 00:00:00.
                DateTime dateFrom = new DateTime(anyDay.Year, anyDay.Month, anyDay.Day);
                // 23:59:59 is enough as the upper end, because stored RegDate text has whole
                // seconds only.
                DateTime dateTo = new DateTime(anyDay.Year, anyDay.Month, anyDay.Day, 23, 59, 59);

                List<ConditionInfo> condInfoList = GetTempConditionList(dateFrom, dateTo);

                // With no entries that day, the RegTotal keeps the values it was constructed with.
                if (condInfoList.Count > 0)
                {
                    // Only the normal, elevated and critical conditions are counted. Any other
                    // stored value falls into none of the three totals.
                    total.Normal = condInfoList.Count(c => c.Condition == TempCondition.normal);
                    total.Elevated = condInfoList.Count(c => c.Condition == TempCondition.elevated);
                    total.Critical = condInfoList.Count(c => c.Condition == TempCondition.critical);
                }
            }
            catch (Exception ex)
            {
                // On failure, the totals gathered so far, normally none, are returned.
                Log.WriteIfExists("Error: GetAnyDayStatistic", ex);
            }
            return total;
        }

        /// <summary>
        /// Always returns seven entries, one per day, starting at the date Utils.FirstDateOfWeek
        /// gives for this year and the given week.
        /// </summary>
        public List<RegTotal> GetAnyWeekStatistic(int weekOfyear)
        {
            List<RegTotal> regTotals = new List<RegTotal>();
            // CurrentCulture here is es-AR if a read method already ran on this thread, because
            // those methods set it.
            DateTime dStartWeek = Utils.FirstDateOfWeek(DateTime.Today.Year, weekOfyear, CultureInfo.CurrentCulture);

            for (int i = 0; i < 7; i++)
            {
                // Days after today get an empty RegTotal without a query. Today itself compares
                // equal, not greater, so it is queried. If the week starts two days before today,
                // entries 0 to 2 are queried and entries 3 to 6 are empty.
                if (dStartWeek.AddDays(i) > DateTime.Today)
                {
                    regTotals.Add(new RegTotal() { });
                }
                else
                {
                    // Each call reads the whole Register table again, so up to seven full reads
                    // happen per week.
                    RegTotal total = GetAnyDayStatistic(dStartWeek.AddDays(i));
                    regTotals.Add(total);
                }
            }

            return regTotals;
        }

        /// <summary>
        /// Returns the Rfid and Name of every Person row. A NULL name makes GetString throw, which
        /// ends the loop, and the users read so far are returned.
        /// </summary>
        public List<PersonInfo> GetUserList()
        {
            List<PersonInfo> infoList = new List<PersonInfo>();
            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand($"select Rfid, Name from Person", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt64(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                PersonInfo info = new PersonInfo()
                                {
                                    Id = reader.GetInt64(0),
                                    Name = reader.GetString(1)
                                };
                                infoList.Add(info);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt64(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetUserList", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetUserList", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetUserList", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return infoList;
        }

        /// <summary>
        /// The RFID goes in as a number and the name as escaped text. The method returns
        /// ExecuteQuery's result, or false after logging and closing the connection.
        /// </summary>
        public bool AddUser(long rfId, string name)
        {
            try
            {
                string sql = $"insert into Person (RfId, Name) values ({rfId}, '{EscapeSql(name)}')";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: AddUser", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AddUser", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Renames the Person rows whose Rfid equals rfId and returns ExecuteQuery's result.
        /// </summary>
        public bool UpdateUser(long rfId, string name)
        {
            try
            {
                string sql = $"update Person set Name='{EscapeSql(name)}' where Rfid = {rfId}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: UpdateUser", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: UpdateUser", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Removes the Person rows with this Rfid and returns ExecuteQuery's result.
        /// </summary>
        public bool DeleteUser(long rfid)
        {
            try
            {
                string sql = $"delete from Person where Rfid = {rfid}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: DeleteUser", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: DeleteUser", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Looks the user up by person.TagId, not by Id. The Person must therefore come from a
        /// method that fills TagId, such as GetLastRegister or GetLastIncoming. Returns null when
        /// no row matches or on error.
        /// </summary>
        public int? GetEmpId(Person person)
        {
            int? empId = null;
            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand($"select EmpId from Person where Rfid={person.TagId}", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // If several Person rows share the Rfid, the last one read wins.
                            while (reader.Read())
                            {
                                // A NULL EmpId makes GetInt32 throw, and the catch returns the
                                // value held so far, normally null.
                                empId = reader.GetInt32(0);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }
                    // There is no finally here, so the connection is closed in the try and in each
                    // catch.
                    connection.Close();
                }
                return empId;
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetEmpId", accVioEx);
                connection.Close();
                return empId;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetEmpId", ex);
                connection.Close();
                return empId;
            }
        }

        /// <summary>
        /// Reads all devices. TempMin and TempMax are stored and returned as text, not numbers.
        /// </summary>
        public List<Device> GetDeviceList()
        {
            List<Device> deviceList = new List<Device>();
            try
            {
                GetConnection();

                if (connection != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand($"select SerialNum, Description, TempMin, TempMax from Device", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Device device = new Device()
                                {
                                    SerialNumber = reader.GetInt32(0),
                                    Description = reader.GetString(1),
                                    TempMin = reader.GetString(2),
                                    TempMax = reader.GetString(3)
                                };
                                deviceList.Add(device);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetDeviceList", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetDeviceList", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetDeviceList", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return deviceList;
        }

        /// <summary>
        /// The serial number goes in as a number. The description and both thresholds go in as
        /// escaped quoted text.
        /// </summary>
        public bool AddDevice(int serialNum, string desc, Threshold threshold)
        {
            try
            {
                string sql = $"insert into Device (SerialNum, Description, TempMin, TempMax) values ({serialNum}, '{EscapeSql(desc)}', '{EscapeSql(threshold.TempMin)}', '{EscapeSql(threshold.TempMax)}')";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: AddDevice", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AddDevice", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Changes only the description of the device with this serial number and leaves the
        /// thresholds alone.
        /// </summary>
        public bool UpdateDevice(int serialNum, string desc)
        {
            try
            {
                string sql = $"update Device set Description='{EscapeSql(desc)}' where SerialNum = {serialNum}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: UpdateDevice", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: UpdateDevice", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Changes only the thresholds, stored as text, and leaves the description alone.
        /// </summary>
        public bool UpdateDevice(int serialNum, string tempMin, string tempMax)
        {
            try
            {
                string sql = $"update Device set TempMin='{EscapeSql(tempMin)}', TempMax = '{EscapeSql(tempMax)}' where SerialNum = {serialNum}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: UpdateDevice", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: UpdateDevice", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Removes the device rows with this serial number and returns ExecuteQuery's result.
        /// </summary>
        public bool DeleteDevice(int serialNum)
        {
            try
            {
                string sql = $"delete from Device where SerialNum = {serialNum}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: DeleteDevice", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: DeleteDevice", ex);
                connection.Close();
                return false;
            }
        }

        #region implementation of IBufferDataSql
        /// <summary>
        /// Returns the number of buffered items, 0 for an empty buffer. It returns -1 when the
        /// connection is null or the query fails, so callers can tell a failure from an empty
        /// buffer.
        /// </summary>
        public int Count()
        {
            int res = -1;
            try
            {
                GetConnection();

                if (connection != null)
                {
                    // count(*) always yields exactly one row, so the loop below runs once.
                    using (SQLiteCommand command = new SQLiteCommand($"select count(*) from Buffer", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                res = reader.GetInt32(0);
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: Buffer Count", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: Buffer Count", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: Buffer Count", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return res;
        }

        /// <summary>
        /// Empties the buffer but leaves its id counter where it was. Call Reset afterwards to
        /// start numbering over.
        /// </summary>
        public bool Clear()
        {
            try
            {
                string sql = $"delete from Buffer";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: Clear buffer", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: Clear buffer", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Removing the Buffer row from sqlite_sequence makes SQLite number the next BufferId from
        /// the largest existing id plus one. After Clear, that makes the next id 1.
        /// </summary>
        public bool Reset()
        {
            try
            {
                string sql = $"delete from sqlite_sequence where name='Buffer'";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: Reset buffer", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: Reset buffer", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Enum fields are stored as their integer values and text fields are escaped. BufferId is
        /// not in the column list, so the database assigns it and any BufferId on the item is
        /// ignored.
        /// </summary>
        public bool Enqueue(BufferItem buffer)
        {
            try
            {
                string sql = $"insert into Buffer (RequestType, Name, Address, State, Body, CRC, StateCrc, Frame ) values ({(int)buffer.RequestType},'{EscapeSql(buffer.Name)}',{buffer.Address},{(int)buffer.State},'{EscapeSql(buffer.Body)}','{EscapeSql(buffer.CRC)}',{(int) buffer.StateCrc},'{EscapeSql(buffer.Frame)}')";

                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: AddUser", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: AddUser", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns the oldest item without removing it. The caller must call Delete with its
        /// BufferId after handling it, otherwise the next Dequeue returns the same item. Returns
        /// null for an empty buffer or on error.
        /// </summary>
        public BufferItem Dequeue()
        {
            BufferItem bufferPick = null;
            try
            {
                GetConnection();

                if (connection != null)
                {
                    // Ascending BufferId with LIMIT 1 gives first-in first-out order, because ids
                    // grow as items are enqueued.
                    using (SQLiteCommand command = new SQLiteCommand($"select BufferId, RequestType, Name, Address, State, Body, CRC, StateCrc, Frame from Buffer order by BufferId asc LIMIT 1", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {

                                // Turns the integers written by Enqueue back into their enums,
                                // without a range check.
                                RequestType requestType = (RequestType)reader.GetInt32(1);
                                RespState state = (RespState)reader.GetInt32(4);
                                CrcState crcState = (CrcState)(reader.GetInt32(7));

                                bufferPick = new BufferItem()
                                {
                                    BufferId = reader.GetInt32(0),
                                    RequestType = requestType,
                                    Name = reader.GetString(2),
                                    Address = reader.GetInt32(3),
                                    State = state,
                                    Body = reader.GetString(5),
                                    CRC = reader.GetString(6),
                                    StateCrc = crcState,
                                    Frame = reader.GetString(8)
                                };
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: Buffer Dequeue", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: Buffer Dequeue", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: Buffer Dequeue", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return bufferPick;
        }

        /// <summary>
        /// Removes one buffered item by id. This completes a Dequeue.
        /// </summary>
        public bool Delete(int bufferId)
        {
            try
            {
                string sql = $"delete from Buffer where BufferId = {bufferId}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: Buffer Delete", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error:  Buffer Delete", ex);
                connection.Close();
                return false;
            }
        }
        #endregion

        #region implementation of ILocalDataStSql
        /// <summary>
        /// Returns the row with the highest LocStId, or null if the table is empty or the read
        /// fails.
        /// </summary>
        public LocalStatus GetLocalStatus()
        {
            LocalStatus localStatus = null;
            try
            {
                GetConnection();

                if (connection != null)
                {
                    // Only the newest row matters, which after ResetLocalStatus is the single row
                    // it inserts.
                    using (SQLiteCommand command = new SQLiteCommand($"select LocServSt, LocDevPortSt from LocalStatus order by LocStId desc LIMIT 1", connection))
                    {
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {

                                // Casts the stored integers back to their enums, without a range
                                // check.
                                LocServSt localServSt = (LocServSt)reader.GetInt32(0);
                                LocDevPortSt localDevPortSt = (LocDevPortSt)reader.GetInt32(1);

                                localStatus = new LocalStatus()
                                {
                                    LocServStatus = localServSt,
                                    LocDevPortStatus = localDevPortSt
                                };

                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetLocalStatus", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetLocalStatus", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetLocalStatus", ex);
            }
            finally
            {
                // The close is wrapped in its own try so that a failure while closing is logged
                // instead of escaping from the finally block.
                if (connection != null)
                {
                    try
                    {
                        connection.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteIfExists("Error: GetLocalStatus Finally.", ex);
                    }
                }

            }
            return localStatus;
        }

        /// <summary>
        /// The UPDATE has no WHERE clause, so it overwrites every LocalStatus row. If the table is
        /// empty, nothing changes and GetLocalStatus keeps returning null, so call ResetLocalStatus
        /// first to create the row.
        /// </summary>
        public bool SetLocalStatus(LocalStatus status)
        {
            try
            {
                int locServStatus = (int)status.LocServStatus;
                int locDevPortStatus = (int)status.LocDevPortStatus;
                string sql = $"update LocalStatus set LocServSt={locServStatus}, LocDevPortSt={locDevPortStatus}";
                return ExecuteQuery(sql);
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: SetLocalStatus", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: SetLocalStatus", ex);
                connection.Close();
                return false;
            }
        }

        /// <summary>
        /// Runs three statements in order and returns false at the first one that fails. Steps
        /// already done are not undone. On success, the table holds a single row with both statuses
        /// stored as 0.
        /// </summary>
        public bool ResetLocalStatus()
        {
            try
            {
                string sql = $"delete from LocalStatus";
                // The old rows must be gone before the counter is reset, or the new row's id would
                // not restart.
                if (ExecuteQuery(sql))
                {
                    // Clears the LocalStatus counter in sqlite_sequence, so the inserted row gets
                    // the lowest id again.
                    sql = $"delete from sqlite_sequence where name='LocalStatus'";
                    if (ExecuteQuery(sql))
                    {
                        sql = "insert into LocalStatus (LocServSt, LocDevPortSt) values (0, 0)";
                        return ExecuteQuery(sql);
                    }
                }
                return false;
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: ResetLocalStatus", accVioEx);
                connection.Close();
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: ResetLocalStatus", ex);
                connection.Close();
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Despite the name, returns the earliest Incoming register of today for this RFID, that is
        /// the day's first entry. Returns null if there is none or the read fails.
        /// </summary>
        public Person GetLastIncoming(long rfId)
        {
            Person lastReg = null;
            try
            {
                GetConnection();

                if (connection != null)
                {
                    // SQLite matches column names without regard to case, so regType finds
                    // RegType. This query reads the person's Incoming rows from every day, and the
                    // day filter is applied in C# below.
                    using (SQLiteCommand command = new SQLiteCommand(
                        $"select PersonId, PersonName, RegDate, RegType, Temperature, EnvTemperature, CondType, RegId from Register where regType = {(int)RegisterType.Incoming} and PersonId = {rfId} order by RegId desc", connection))
                    {
                        List<Person> list = new List<Person>();
#pragma warning disable CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Passes es-AR explicitly, because this parse can run before the
                                // thread culture is set on the first row.
                                DateTime date = Convert.ToDateTime(reader.GetString(2), new CultureInfo("es-AR"));
                                // Compares only the day, by formatting both dates as ddMMyyyy
                                // text. Rows from other days are skipped.
                                if (DateTime.Today.ToString("ddMMyyyy").Equals(date.ToString("ddMMyyyy")))
                                {
                                    // Sets es-AR before the StrDate parse below, which uses the
                                    // thread culture.
                                    Thread.CurrentThread.CurrentCulture = new CultureInfo("es-AR");

                                    int regId = reader.GetInt32(7);
                                    RegisterType regTypeName = (RegisterType)reader.GetInt32(3);
                                    TempCondition condName = (TempCondition)reader.GetInt32(6);

                                    string strDate = Convert.ToDateTime(reader.GetString(2)).ToString("dd/MM/yyyy HH:mm:ss");

                                    string name = "-";
                                    try
                                    {
                                        name = reader.GetString(1);
                                    }
                                    catch { }

                                    // Date reuses the value parsed with the explicit culture. Id
                                    // and TagId both come from PersonId, as in GetLastRegister.
                                    Person person = new Person()
                                    {
                                        Id = Convert.ToString(reader.GetInt64(0)),
                                        TagId = reader.GetInt64(0),
                                        RegId = regId, // esto es el Id del registro en la tabla de base de datos
                                        Name = name,
                                        Date = date,
                                        Register = Utils.GetEnumDescription(regTypeName),
                                        RegType = (int)regTypeName,
                                        Temperature = reader.GetString(4),
                                        EnvTemperature = reader.GetString(5),
                                        Condition = Utils.GetEnumDescription(condName),
                                        CondType = (int)condName,
                                        StrDate = strDate
                                    };

                                    list.Add(person);
                                }
                            }
                            reader.Close();
                        }
#pragma warning restore CA1416 // 'DbDataReader.GetInt32(int)' no es compatible con 'windows'

                        if (list.Count > 0)
                        {
                            // Picks the smallest Date among today's rows. If there were entries at
                            // 08:00 and 13:00, the 08:00 one is returned. On a tie, FirstOrDefault
                            // takes the earlier list item, which is the higher RegId because of
                            // the descending order.
                            lastReg = list.FirstOrDefault(p => p.Date == list.Min(m => m.Date));
                        }
                    }

                }
            }
            catch (AccessViolationException accVioEx)
            {
                Log.WriteIfExists("Error: GetLastIncoming", accVioEx);
            }
            catch (SystemException sysEx)
            {
                Log.WriteIfExists("Error: GetLastIncoming", sysEx);
            }
            catch (Exception ex)
            {
                Log.WriteIfExists("Error: GetLastIncoming", ex);
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
            return lastReg;
        }
    }
}
