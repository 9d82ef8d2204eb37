/*
 * Holds a master's status: an active flag, the last connection date as text, and a serial flag
 * visible only inside this class.
 */
namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class MasterInfo
    {
        private bool active;
        private string lastConnectionDate;
        private bool bIsSerial;

        public bool Active
        {
            get
            {
                return active;
            }
            set
            {
                active = value;
            }
        }

        public string LastConnectionDate
        {
            get
            {
                return lastConnectionDate;
            }
            set
            {
                lastConnectionDate = value;
            }
        }

        /// <summary>
        /// Private, so only this class can read or set it.
        /// </summary>
        private bool IsSerial
        {
            get
            {
                return bIsSerial;
            }
            set
            {
                bIsSerial = value;
            }
        }

        /// <summary>
        /// Defaults: inactive, empty date string, serial set to true.
        /// </summary>
        public MasterInfo()
        {
            Active = false;
            LastConnectionDate = "";
            IsSerial = true;
        }
    }
}
