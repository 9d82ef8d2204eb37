 /*
  * SQL-backed queue of buffered items: enqueue, dequeue, count, delete by id, clear and reset.
  */
 using fenrilio.mtc.core.controllers.data.model;

namespace fenrilio.mtc.core.interfaces
{
    interface IBufferDataSql
    {
        int Count();

        bool Clear();

        bool Reset();

        bool Enqueue(BufferItem buffer);

        BufferItem Dequeue();

        bool Delete(int bufferId);
    }
}
