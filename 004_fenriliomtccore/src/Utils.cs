/*
 * Static helpers of the MTC core: the configuration folder shared by the service and the admin
 * app, enum descriptions (command frames are built from them), the frame checksum, the byte and
 * JSON conversions of the TCP messages, ISO week numbers for the statistics, and the control of
 * the local "Fenrilio Mtc Service".
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;
using System.Text;

namespace fenrilio.mtc.core
{
    public static class Utils
    {
        private const string ServiceName = "Fenrilio Mtc Service";

        /// <summary>
        /// FenrilioMtc\Configuration\ under the all-users application data folder, with a trailing
        /// separator; the installer grants everyone full control on it.
        /// </summary>
        public static string ConfigurationPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenrilioMtc", "Configuration") + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// The [Description] text of the value, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? null : (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }

        /// <summary>
        /// XOR of the characters of the frame, as two hexadecimal digits: "RTCRD,1" gives "4E".
        /// </summary>
        public static string AsciiChecksum(this string data)
        {
            byte checksum = 0;
            foreach (char c in data)
                checksum ^= (byte)c;
            return checksum.ToString("X2");
        }

        public static byte[] StringToBytes(string data)
        {
            return Encoding.UTF8.GetBytes(data);
        }

        public static string BytesToString(byte[] data)
        {
            return data == null ? "" : Encoding.UTF8.GetString(data);
        }

        public static string ObjectToJSON<T>(T obj)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, obj);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Members the JSON has and T lacks are skipped, so any message can first be read as
        /// HubSerialized to learn its RequestType.
        /// </summary>
        public static T JSONToObject<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>
        /// Monday of the ISO-8601 week weekOfYear of year; week 1 is the one holding January 4.
        /// </summary>
        public static DateTime FirstDateOfWeek(int year, int weekOfYear, CultureInfo ci)
        {
            DateTime jan4 = new DateTime(year, 1, 4);
            DateTime firstMonday = jan4.AddDays(-(((int)ci.Calendar.GetDayOfWeek(jan4) + 6) % 7));
            return firstMonday.AddDays((weekOfYear - 1) * 7);
        }

        public static int GetIso8601WeekOfYear(DateTime date)
        {
            // The Thursday of the same week decides the week number and year.
            DateTime thursday = date.Date.AddDays(3 - (((int)date.DayOfWeek + 6) % 7));
            return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(thursday, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// ISO week number of the first week that lies mostly in the month (the one holding its
        /// first Thursday).
        /// </summary>
        public static int FirstWeekOfMonth(int year, int month, CultureInfo ci)
        {
            DateTime first = new DateTime(year, month, 1);
            DateTime firstThursday = first.AddDays(((int)DayOfWeek.Thursday - (int)ci.Calendar.GetDayOfWeek(first) + 7) % 7);
            return ci.Calendar.GetWeekOfYear(firstThursday, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }

        /// <summary>
        /// Status of the local MTC service; Stopped when it is not installed or cannot be asked.
        /// </summary>
        public static ServiceControllerStatus CheckLocalServiceStatus()
        {
            try
            {
                using (var service = new ServiceController(ServiceName))
                {
                    return service.Status;
                }
            }
            catch
            {
                return ServiceControllerStatus.Stopped;
            }
        }

        public static void StartMtcService()
        {
            using (var service = new ServiceController(ServiceName))
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        public static void StopMtcService()
        {
            using (var service = new ServiceController(ServiceName))
            {
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
    }
}
