 /*
  * Stores the local status in SQL, where it can be read, written or reset.
  */
 using fenrilio.mtc.core.controllers.data.model;

namespace fenrilio.mtc.core.interfaces
{
    public interface ILocalDataStSql
    {
        LocalStatus GetLocalStatus();

        bool SetLocalStatus(LocalStatus status);

        bool ResetLocalStatus();
    }
}
