/*
 * Describes a slave by number, description and active flag.
 */
namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class SlaveInfo
    {
        private int number;
        private string desc;
        private bool active;

        public int Number
        {
            get { return number; }
            set { number = value; }
        }

        public string Description
        {
            get { return desc; }
            set { desc = value; }
        }

        public bool Active
        {
            get { return active; }
            set { active = value; }
        }

        /// <summary>
        /// Defaults: Number -1, empty description, inactive.
        /// </summary>
        public SlaveInfo()
        {
            Number = -1;
            Description = "";
            Active = false;
        }
    }
}
