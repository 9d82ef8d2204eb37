 /*
  * Device operating conditions with Spanish display labels: normal operation, normal operation
  * with no staff loaded, temperature below or above range, sensor not present, or an adjustment
  * error.
  */
 using System.ComponentModel;

namespace fenrilio.mtc.core.command.enums
{
    public enum DeviceState
    {
        [Description("Funcionamiento Normal")]
        OperOK,

        [Description("Funcionamiento normal sin staff cargado")]
        OperOKNotStaff,

        [Description("Temperatura fuera del rango bajo")]
        TempOutOfRangeLow,

        [Description("Temperatura fuera del rango alto")]
        TempOutOfRangeHigh,

        [Description("Sensor no presente")]
        SensorNotPresent,

        [Description("Error en el ajuste")]
        AdjustamentError
    }
}
