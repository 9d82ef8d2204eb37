/*
 * Carries one client request as a data contract. RequestType says what is asked, Arguments holds
 * its parameters and ClienId the sender's id. ToString gives the description that
 * Utils.GetEnumDescription returns for the request type and leaves the arguments out.
 */
namespace fenrilio.mtc.core.service.client.model {
    using System.Runtime.Serialization;
    using System;
    using fenrilio.mtc.core;
    using controllers.tcp.interfaces;
    using controllers.tcp.server;
    using controllers.tcp.enums;

    /// <summary>
    ///     Clase para la serialización, suscripción y envío de datos al recibir peticiones del cliente.
    /// </summary>
    [DataContract]
    public class ClientRequest : IHubRequest, IHubSerialized {
        /// <summary>
        /// Gets or sets the clien identifier.
        /// </summary>
        /// <value>The clien identifier.</value>
        [DataMember]
        public String ClienId { get; set; }

        /// <inheritdoc />
        /// <summary>
        /// Obtén o establece el tipo de petición.
        /// </summary>
        [DataMember]
        public RequestType RequestType { get; set; }

        /// <inheritdoc />
        /// <summary>
        /// Obtienen o establecen los argumentos de la petición.
        /// </summary>
        [DataMember]
        public object[] Arguments { get; set; }

        /// <summary>
        /// Constructor vacio, inicializa los argumentos.
        /// </summary>
        public ClientRequest() {
            // Only instances made with new start with an empty array; DataContractSerializer does
            // not run constructors when it deserializes, so a received request's Arguments is
            // whatever the data holds.
            this.Arguments = new object[] { };
        }

        /// <inheritdoc />
        /// <summary>
        /// Convierte a cadena.
        /// </summary>
        /// <returns>The Request descripcion.</returns>
        public override string ToString() {
            return Utils.GetEnumDescription(this.RequestType);
        }
    }
}
