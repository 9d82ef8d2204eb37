 /*
  * Contract between a terminal screen and its controller. Events report hub connects and
  * disconnects, local status changes, a new register, clearing, and a loaded register list.
  * Methods start and stop the controller, load today's registers, sync devices and staff, and
  * report quick pass results, while TerminalBusy is readable and settable.
  */
 using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.controllers.data.model.enums;
using fenrilio.mtc.core.controllers.terminal;
using System;
using System.Collections.Generic;

namespace fenrilio.mtc.core.controllers.interfaces
{
    public interface ITerminalView
    {
        event Action ClientConnected;

        event Action ClientDisconnected;

        event Action<LocServSt, LocDevPortSt> LocalStatusChange;

        event Action<Person> AddLastRegister;

        event Action ClearRegister;

        event Action<List<Person>> LoadRegisterList;

        List<Device> RegDevices { get; }

        TerminalController ClientController { get; }

        bool TerminalBusy { get; set; }

        void Initialize();

        void LoadTodayRegisters();

        void QuickPassChange(bool succeed);

        void StartClientController();

        void StopClientController();

        void SyncDevice();

        void UpdateStaff();
    }
}
