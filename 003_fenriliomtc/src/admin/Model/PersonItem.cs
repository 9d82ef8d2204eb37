/*
 * Turns a Person record into a display row. It extends PersonInfo with date, register, a decimal
 * temperature, condition text and an image chosen from the numeric condition code. The constructor
 * parses the temperature string and keeps the code in a private field. TemperatureConditionImg
 * loads a resource bitmap again on every read.
 */
using fenrilio.mtc.core.controllers.data.model;
using fenrilio.mtc.core.enums;
using System;
using System.Windows.Media;

namespace fenrilio.mtc.admin.Model
{
    public class PersonItem : PersonInfo
    {
        private TempCondition condition;

        public ImageSource TemperatureConditionImg
        {
            get
            {
                ImageSource src = null;
                // Any code other than the three handled values leaves the image null.
                switch (condition)
                {
                    case TempCondition.normal:
                        src = Utils.LoadBitmapFromResource("Resources/tempflow_green.png");
                        break;
                    case TempCondition.elevated:
                        src = Utils.LoadBitmapFromResource("Resources/tempflow_orange.png");
                        break;
                    case TempCondition.critical:
                        src = Utils.LoadBitmapFromResource("Resources/tempflow_red.png");
                        break;

                }
                return src;
            }
        }
        public DateTime Date { get; set; }
        public string Register { get; set; }
        public decimal Temperature { get; set; }
        public string Condition { get; set; }

        public PersonItem(Person person)
        {
            // Changes the culture of the whole calling thread, not just this object, so later
            // formatting on that thread also uses es-AR.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("es-AR");

            // es-AR uses a comma as the decimal separator, so "36.8" becomes "36,8" and parses as
            // 36.8.
            decimal temperature = Convert.ToDecimal(person.Temperature.Replace(".", ","));

            Id = Convert.ToInt64(person.Id);
            Name = person.Name;
            Date = person.Date;
            Register = person.Register;
            Temperature = temperature;
            Condition = person.Condition;
            // The cast does no range check; an unknown code is stored and only yields a null
            // image.
            condition = (TempCondition)person.CondType;
        }
    }
}
