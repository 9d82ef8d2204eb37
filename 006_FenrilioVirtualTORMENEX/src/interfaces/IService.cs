/*
 * Common service lifecycle: initialize, start and stop, plus the current run state.
 */
using Fenrilio.Virtual.TORMENEX.tcp.enums;

namespace Fenrilio.Virtual.TORMENEX.interfaces
{
    public interface IService
    {
        ServerState State { get; }

        void Initialize();

        void Start();

        void Stop();
    }
}
