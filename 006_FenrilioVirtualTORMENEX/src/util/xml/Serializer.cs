using System;
using System.IO;
using System.Xml.Serialization;

namespace Fenrilio.Virtual.TORMENEX.util.xml
{
    public class Serializer
    {
        /// <summary>
        /// Serializa un objeto de una clase a una ruta completa.
        /// </summary>
        /// <typeparam name="T">Tipo de clase a serializar</typeparam>
        /// <param name="toSerialize">Instancia de la clase a serializar</param>
        /// <param name="fullPath">Ruta completa</param>
        /// <returns>Verdader, si el objeto se serializa adecuadamente</returns>
        public bool Serialize<T>(T toSerialize, string fullPath)
        {          
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(T));
                using (FileStream fs = File.Create(fullPath))
                {
                    xmlSerializer.Serialize(fs, toSerialize);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deserializa un objeto de una clase en una ruta completa.
        /// </summary>
        /// <typeparam name="T">Tipo de clase a deserializar</typeparam>
        /// <param name="fullPath">Ruta completa</param>
        /// <returns>Instancia de la clase deserializada adecuadamente</returns>
        public T Deserialize<T>(string fullPath)
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(T));
                using (FileStream fs = File.OpenRead(fullPath))
                {
                    return (T)xmlSerializer.Deserialize(fs);
                }
            }
            catch
            {
                return default(T);
            }
        }
        
    }
}
