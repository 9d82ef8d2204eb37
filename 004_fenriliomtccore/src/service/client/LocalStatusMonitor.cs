/*
 * Keeps the last known local server and device-port states and passes them to the data controller
 * only when one actually changes. Each transition method checks the current value first, so
 * repeated calls with the same state write nothing. SetLocalStatus always sends the whole
 * LocalStatus object, carrying both fields together.
 */
using fenrilio.mtc.core.controllers.data;
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;

namespace fenrilio.mtc.core.service.client
{
    public class LocalStatusMonitor
    {
        /// <summary>
        /// This field is not assigned in this class, so it must be set before any transition method
        /// runs, because SetLocalStatus reads it.
        /// </summary>
        protected DataController dataController;

        protected LocalStatus CurLocalStatus { get; set; }

        public LocalStatusMonitor()
        {
            // Both states start as disconnected, so an early LocalClientDisconnected or
            // LocalDeviceDisconnected call changes nothing and writes nothing.
            CurLocalStatus = new LocalStatus();
            CurLocalStatus.LocServStatus = LocServSt.disconnected;
            CurLocalStatus.LocDevPortStatus = LocDevPortSt.disconnected;
        }

        protected void LocalClientConnected()
        {
            if (CurLocalStatus.LocServStatus != LocServSt.connected)
            {
                CurLocalStatus.LocServStatus = LocServSt.connected;
                SetLocalStatus();
            }
        }

        protected void LocalClientDisconnected()
        {
            if (CurLocalStatus.LocServStatus != LocServSt.disconnected)
            {
                CurLocalStatus.LocServStatus = LocServSt.disconnected;
                SetLocalStatus();
            }
        }

        protected void LocalDeviceDisconnected()
        {
            if (CurLocalStatus.LocDevPortStatus != LocDevPortSt.disconnected)
            {
                CurLocalStatus.LocDevPortStatus = LocDevPortSt.disconnected;
                SetLocalStatus();
            }
        }

        protected void LocalDeviceTransmitting()
        {
            if (CurLocalStatus.LocDevPortStatus != LocDevPortSt.transmitting)
            {
                CurLocalStatus.LocDevPortStatus = LocDevPortSt.transmitting;
                SetLocalStatus();
            }
        }

        protected void LocalDeviceWithoutTransmitting()
        {
            if (CurLocalStatus.LocDevPortStatus != LocDevPortSt.withoutTransmitting)
            {
                CurLocalStatus.LocDevPortStatus = LocDevPortSt.withoutTransmitting;
                SetLocalStatus();
            }
        }

        protected void SetLocalStatus()
        {
            // The status is written only when a connection exists and is Closed. Otherwise the
            // change stays in CurLocalStatus and goes out with the next write.
            if (dataController.Connection != null && dataController.Connection.State == System.Data.ConnectionState.Closed)
            {
                dataController.SetLocalStatus(CurLocalStatus);
            }
        }
    }
}
