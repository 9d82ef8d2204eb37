using System.Runtime.Serialization;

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

    public User()
    {
      Name = "";
      Password = "";
      Role = -1; //NOT_DEFINED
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
      Role = -1; //NOT_DEFINED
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
