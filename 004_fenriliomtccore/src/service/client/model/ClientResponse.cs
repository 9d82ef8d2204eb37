/*
 * Carries the answer to one request as a data contract. RequestType tells which request it
 * answers, Result holds a single value and ResultList a typed list of T, and each member is
 * serialized because it is marked DataMember.
 */
namespace fenrilio.mtc.core.service.client.model {
    using controllers.data.model;
    using controllers.tcp.enums;
    using controllers.tcp.interfaces;
    using controllers.tcp.server.model;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Objecto a serrializar en la respuesta de la solicitud del cliente. 
    /// </summary>
    [DataContract]
    public class ClientResponse<T> : IHubResponse, IHubSerialized {
        /// <summary>
        /// Obtiene o establece el tipo de peticion.
        /// </summary>
        [DataMember]
        public RequestType RequestType { get; set; }

        /// <summary>
        /// Obtiene o establece el objeto resultado de la petición.
        /// </summary>
        [DataMember]
        public Object Result { get; set; }

        /// <summary>
        /// Obtiene o establece la lista resultado de la petición.
        /// </summary>
        [DataMember]
        public List<T> ResultList { get; set; }

        /// <inheritdoc />
        /// <summary>
        /// Convierte a cadena.
        /// </summary>
        /// <returns>The Request descripcion.</returns>
        public override string ToString() {
            // Only the request type's description comes back; neither Result nor ResultList shows
            // up in the string.
            return Utils.GetEnumDescription(this.RequestType);
        }
	}
}
