/*
 * Writes any object to an XML file and reads it back with XmlSerializer, reporting failure through
 * return values instead of exceptions.
 */
namespace Fenrilio.Compression.xml
{
    using System.IO;
    using System.Xml.Serialization;

    public class Serializer
    {
        /// <summary>
        /// Creates or overwrites fullPath, and returns false on any error, such as an unwritable
        /// path or a type XmlSerializer cannot handle.
        /// </summary>
        public bool Serialize<T>(T toSerialize, string fullPath)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                using (FileStream writer = File.Create(fullPath))
                {
                    xmlSerializer.Serialize(writer, toSerialize);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns default(T), which is null for classes such as Header, when the file is missing
        /// or its XML does not match T.
        /// </summary>
        public T Deserialize<T>(string fullPath)
        {
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                using (FileStream reader = File.OpenRead(fullPath))
                {
                    return (T)xmlSerializer.Deserialize(reader);
                }
            }
            catch
            {
                return default(T);
            }
        }
    }
}
