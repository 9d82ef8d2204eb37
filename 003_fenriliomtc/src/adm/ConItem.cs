/*
 * Plain data holder pairing a string X value, a double Y value and a drawing colour.
 */
namespace fenrilio.mtc.adm
{
    public class ConItem
    {
        public string ValueX { get; set; }
        public double ValueY { get; set; }
        public System.Drawing.Color Color { get; set; }
    }
}
