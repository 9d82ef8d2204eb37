/*
 * Holds maximum, minimum and elevated temperature limits as text. The copy constructor takes each
 * value from another instance.
 */
using System;
using System.Xml.Serialization;

namespace fenrilio.mtc.core.configuration
{
    [Serializable()]
    public class Threshold
    {
        public String TempMax { get; set; }
        public String TempMin { get; set; }
        public String Elevated { get; set; }
        public Threshold()
        {

        }
        /// <summary>
        /// Copies the three strings, so later changes to either instance do not affect the other. A
        /// null argument throws.
        /// </summary>
        public Threshold(Threshold threshold)
        {
            this.TempMin = threshold.TempMin;
            this.TempMax = threshold.TempMax;
            this.Elevated = threshold.Elevated;
        }
    }
}
