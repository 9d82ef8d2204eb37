/*
 * Holds a user's name, password and role for this application.
 */
using Fenrilio.Virtual.TORMENEX.enums;

namespace Fenrilio.Virtual.TORMENEX.controllers.data.model
{
    public class UserInfo
    {
        private string userName;
        private string password;
        private UserRole role;

        public string UserName
        {
            get { return userName;  }
            set { userName = value;  }
        }

        public string Password
        {
            get { return password;  }
            set { password = value; }
        }

        public UserRole Role
        {
            get { return role; }
            set { role = value; }
        }

        /// <summary>
        /// Defaults: empty name and password, and role UserRole.None, whose value is -1.
        /// </summary>
        public UserInfo()
        {
            UserName = "";
            Password = "";
            Role = UserRole.None;
        }
    }
}
