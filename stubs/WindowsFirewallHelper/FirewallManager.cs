// Stand-in for the WindowsFirewallHelper library (Windows Firewall with Advanced Security), which no registry serves here.
// Only the members that 007 (ServiceTORMENEX) and 008 (the installer) call. The "firewall" is this process's list of
// rules: it keeps the rules it is given and prints each one that it adds or removes.
using System;
using System.Collections.ObjectModel;

namespace WindowsFirewallHelper
{
  [Flags]
  public enum FirewallProfiles { Domain = 1, Private = 2, Public = 4 }

  public enum FirewallAction { Block, Allow }

  public class FirewallProtocol
  {
    public static readonly FirewallProtocol TCP = new FirewallProtocol("TCP");
    public static readonly FirewallProtocol UDP = new FirewallProtocol("UDP");
    private readonly string name;
    private FirewallProtocol(string name) { this.name = name; }
    public override string ToString() { return name; }
  }

  public interface IFirewallRule
  {
    string Name { get; }
    FirewallProfiles Profiles { get; }
    FirewallAction Action { get; }
    ushort LocalPort { get; }
    FirewallProtocol Protocol { get; }
  }

  public class FirewallManager
  {
    public static bool IsServiceRunning { get { return true; } }
    public static FirewallManager Instance { get; } = new FirewallManager();

    public Collection<IFirewallRule> Rules { get; } = new RuleList();

    public IFirewallRule CreatePortRule(FirewallProfiles profiles, string name, FirewallAction action, ushort port, FirewallProtocol protocol)
    {
      if (protocol != FirewallProtocol.TCP && protocol != FirewallProtocol.UDP)
        throw new Exceptions.FirewallWASInvalidProtocolException("Port rules need TCP or UDP.");
      return new PortRule { Name = name, Profiles = profiles, Action = action, LocalPort = port, Protocol = protocol };
    }

    private class PortRule : IFirewallRule
    {
      public string Name { get; set; }
      public FirewallProfiles Profiles { get; set; }
      public FirewallAction Action { get; set; }
      public ushort LocalPort { get; set; }
      public FirewallProtocol Protocol { get; set; }
      public override string ToString() { return $"\"{Name}\" {Action} {Protocol} port {LocalPort} ({Profiles})"; }
    }

    private class RuleList : Collection<IFirewallRule>
    {
      protected override void InsertItem(int index, IFirewallRule item)
      {
        base.InsertItem(index, item);
        Console.WriteLine("Firewall: rule added: " + item);
      }

      protected override void RemoveItem(int index)
      {
        Console.WriteLine("Firewall: rule removed: " + this[index]);
        base.RemoveItem(index);
      }
    }
  }
}

namespace WindowsFirewallHelper.Exceptions
{
  public class FirewallWASInvalidProtocolException : Exception
  {
    public FirewallWASInvalidProtocolException(string message) : base(message) { }
  }

  public class FirewallWASNotSupportedException : Exception
  {
    public FirewallWASNotSupportedException(string message) : base(message) { }
  }
}
