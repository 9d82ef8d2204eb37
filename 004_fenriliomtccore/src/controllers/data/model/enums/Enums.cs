 /*
  * Local status codes for the device port (disconnected, connected, transmitting, not
  * transmitting) and for the local service (disconnected, connected, stopped). Each has a Spanish
  * description for display, and zero, the default, means disconnected for both.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.controllers.data.model.enums
{
    public enum LocDevPortSt
    {
        [Description("Desconectado.")]
        disconnected = 0,

        [Description("Conectado.")]
        connected = 1,

        [Description("Transmitiendo.")]
        transmitting = 2,

        [Description("Sin transmitir.")]
        withoutTransmitting = 3
    }

    public enum LocServSt
    {
        [Description("Desconectado.")]
        disconnected = 0,

        [Description("Conectado.")]
        connected = 1,

        [Description("Detenido.")]
        stopped = 2
    }
}
