 /*
  * Whether a register is an entry or an exit; NoCard, shown as a dash, marks a register made
  * without a card.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.enums
{
    public enum RegisterType
    {
        [Description("Entrada")]
        Incoming,

        [Description("Salida")]
        Outgoing,

        [Description("-")]
        NoCard
    }
}
