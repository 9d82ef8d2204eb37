 /*
  * Common service lifecycle: initialize, start and stop, plus the current run state.
  */
 using fenrilio.mtc.core.enums;

namespace fenrilio.mtc.core.interfaces
{
    public interface IService
    {
        ServiceState State { get; }

        void Initialize();

        void Start();

        void Stop();
    }
}
