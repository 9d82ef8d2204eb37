 /*
  * Connection state of a terminal, with Spanish display labels; disconnected is zero and so the
  * default.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.controllers.data.model.enums
{
    public enum TerminalSt
    {
        [Description("Desconectado.")]
        disconnected = 0,

        [Description("Conectado.")]
        connected = 1
    }
}
