/*
 * Keeps the 20 most recent Traffic records in memory and logs every record through LogController
 * as it arrives. On request it returns those records with their master and slave data rendered as
 * ASCII text or hex. Initialize must run first, because it creates the queue, the result list and
 * the logger.
 */
using Fenrilio.Virtual.TORMENEX.monitor;
using Fenrilio.Virtual.TORMENEX.enums;
using Fenrilio.Virtual.TORMENEX.util;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Fenrilio.Virtual.TORMENEX.controllers
{
    public class TrafficController
    {
        private Queue<Traffic> queueList;
        private List<Traffic> trafficList;
        private LogController logController;

        public void Initialize()
        {
            queueList = new Queue<Traffic>();
            trafficList = new List<Traffic>();
            logController = new LogController();
        }

        public void AddTraffic(Traffic traffic)
        {
            logController.LogBackup(traffic);

            queueList.Enqueue(traffic);
            // Caps the queue at 20. The 21st add drops the oldest record, so the queue holds the
            // newest 20.
            if (queueList.Count > 20)
            {
                queueList.Dequeue();
            }
        }

        public List<Traffic> GetLastTrafficList(TrafficFormat trafficFormat = TrafficFormat.Ascii)
        {
            // The work runs on a separate thread that is joined at once, so the caller still
            // blocks until the list is filled.
            Thread getTrafficList = new Thread(new ParameterizedThreadStart(GetTrafficList));
            getTrafficList.Start(trafficFormat);
            getTrafficList.Join();

            // The same list instance is returned on every call, and the next call clears and
            // refills it.
            return trafficList; 
        }

        private void GetTrafficList(object trafficFormatType)
        {
            TrafficFormat trafficFormat = (TrafficFormat)trafficFormatType;

            trafficList.Clear();

            // ToList takes a snapshot of the queue, so AddTraffic changing the queue does not
            // disturb this loop. The Traffic objects themselves are shared and have their Frame
            // fields overwritten in place.
            foreach (Traffic traffic in queueList.ToList())
            {
                switch (trafficFormat)
                {
                    case TrafficFormat.Ascii:
                        traffic.MasterFrame = util.Util.BytesToString(traffic.MasterData);
                        traffic.SlaveFrame = util.Util.BytesToString(traffic.SlaveData);
                        break;
                    case TrafficFormat.Hexa:
                        traffic.MasterFrame = util.Util.ByteArrayToHex(traffic.MasterData);
                        traffic.SlaveFrame = util.Util.ByteArrayToHex(traffic.SlaveData);
                        break;
                    // Any other format leaves MasterFrame and SlaveFrame as they were.
                    default:
                        break;
                }
                trafficList.Add(traffic);
            }

        }
    }
}
