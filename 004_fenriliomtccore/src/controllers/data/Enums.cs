 /*
  * Kinds of access-control device, and the ways a person registers at one.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.controllers.data
{
    public enum TypeCA
    {
        [Description("Lector de Huellas")]
        FingerPrintReader = 0,

        [Description("MTC")]
        Mtc = 1
    }

    /// <summary>
    /// RegisterMode values are 1, 4 and 8, but without a Flags attribute a combined value has no
    /// named member; 0 is Unknown.
    /// </summary>
    public enum RegisterMode
    {
        [Description("Huella")]
        Finger = 1,

        [Description("Clave Numérica")]
        Password = 4,

        [Description("Tarjeta")]
        RfidCard = 8,

        [Description("Desconocido")]
        Unknown = 0
    }
}
