/*
 * Static helpers for the service's folders, for converting between strings and raw bytes with
 * exactly one byte per character, and for formatting byte arrays as hex text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

namespace Fenrilio.Virtual.TORMENEX.util
{
    public class Util
    {
        public static String ConfigurationPath
        {
            get
            {
                // Returns a path under the all-users application data folder, with a trailing
                // separator; unlike LogPath, it does not create the folder.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"VirtualTORMENEXService\Configuration\");
            }
        }

        public static String LogPath
        {
            get
            {
                // The folder sits under the current user's documents folder and is created when
                // first read, so every access touches the file system.
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"VirtualTORMENEXService\Respaldo\");
                if (!Directory.Exists(logPath))
                    Directory.CreateDirectory(logPath);
                return logPath;
            }
        }

        public static string GetCurrentPath()
        {
            // CodeBase is a file URI, and GetDirectoryName turns it into a path starting with
            // file:\. The Replace strips that prefix, and a trailing backslash is appended.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Replace(@"file:\", "") + @"\";
        }

        /// <summary>
        /// Maps each char to one byte, so "AB" becomes 0x41 0x42. Convert.ToByte throws
        /// OverflowException for any char above 255, and a null string throws when Length is read.
        /// </summary>
        public static byte[] StringToBytes(string s)
        {
            List<byte> bytes = new List<byte>();
            int charCount = s.Length;
            for (int i = 0; i < charCount; i++)
                bytes.Add(Convert.ToByte(s[i]));
            return bytes.ToArray();
        }

        /// <summary>
        /// Inverse of StringToBytes: each byte becomes the char with the same code, and a null
        /// buffer gives an empty string.
        /// </summary>
        public static string BytesToString(byte[] buffer)
        {
            if (buffer != null)
            {
                StringBuilder result = new StringBuilder(buffer.Length * 2);
                for (int i = 0; i < buffer.Length; i++)
                    result.Append((char)buffer[i]);
                return result.ToString();
            }
            return "";
        }

        public static string ByteArrayToHex(byte[] buffer)
        {
            if (buffer != null)
                return ByteArrayToHex(buffer, buffer.Length);
            else
                return "";
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits plus a space, so {0x0A, 0xFF} gives "0a ff
        /// " with a trailing space. length must not exceed the buffer length, or the indexing
        /// throws.
        /// </summary>
        public static string ByteArrayToHex(byte[] buffer, int length)
        {
            StringBuilder result = new StringBuilder(length * 2);
            for (int i = 0; i < length; i++)
            {
                if (buffer[i] != 0x00)
                    result.Append(string.Format("{0:x2} ", buffer[i]));
                else
                    result.Append("00 ");

            }
            return result.ToString();
        }
    }
}
