/*
 * Data contracts for users: User carries a password and an int role, UserInfo a role name,
 * LoginInfo the credentials sent to Login, and LoginUser the login result kept for each client.
 */
using System.Runtime.Serialization;

using Fenrilio.Virtual.TORMENEX.enums;

namespace Virtual.TORMENEX.Service.model
{
  [DataContract]
  public class User
  {
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Password { get; set; }

    [DataMember]
    public int Role { get; set; }

    /// <summary>
    /// These defaults hold only for objects built in code; JSON deserialization does not run
    /// constructors, so members absent from the JSON stay null or 0.
    /// </summary>
    public User()
    {
      Name = "";
      Password = "";
      Role = (int)UserRole.None;
    }
  }

  [DataContract]
  public class UserInfo
  {
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Role { get; set; }
  }

  [DataContract]
  public class LoginUser
  {

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public int Role { get; set; }

    [DataMember]
    public bool Authenticated { get; set; }

    public LoginUser()
    {
      Name = "";
      Role = (int)UserRole.None;
      Authenticated = false;
    }
  }

  [DataContract]
  public class LoginInfo
  {
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Password { get; set; }
  }

}
