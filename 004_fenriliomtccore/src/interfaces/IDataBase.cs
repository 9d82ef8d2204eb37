 /*
  * Minimal database access: get a connection, and run a query that reports success.
  */
 namespace fenrilio.mtc.core.interfaces
{
    public interface IDataBase
    {
        void GetConnection();

        bool ExecuteQuery(string query);
    }
}
