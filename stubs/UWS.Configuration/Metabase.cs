// Stand-in for UltiDev Web Server's configuration API (UWS.Configuration and UWS.Framework), which no registry serves.
// Only what 008's installer calls. The "metabase" is a text file, one registered web application a line, kept under
// the common application data folder (UltiDev/Metabase.txt) so that a later run sees what an earlier one registered.
// It registers and unregisters, and says what it did; it serves no web pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UWS.Framework;

namespace UWS.Configuration
{
  public enum ApplicationType { AppTypeStaticFile }

  public enum RuntimeVersion { DotNet_4 }

  public enum ProcessIdentity { Default }

  public class WebAppEntry
  {
    public WebAppEntry(Guid id) { ID = id; }

    public Guid ID { get; private set; }
    public string ApplicationName { get; set; }
    public string UIApplicationName { get { return ApplicationName; } }
    public bool AllowDirectoryListing { get; set; }
    public ApplicationType AppType { get; set; }
    public string PhysicalDirectory { get; set; }
    public string VirtualDirectory { get; set; }
    public List<ListenAddress> ListenAddresses { get; } = new List<ListenAddress>();

    internal string ToLine()
    {
      return string.Join("\t", ID, ApplicationName, AllowDirectoryListing, AppType, PhysicalDirectory, VirtualDirectory,
        string.Join(",", ListenAddresses.Select(a => a.Port)));
    }

    internal static WebAppEntry FromLine(string line)
    {
      var f = line.Split('\t');
      var entry = new WebAppEntry(Guid.Parse(f[0]))
      {
        ApplicationName = f[1],
        AllowDirectoryListing = bool.Parse(f[2]),
        AppType = (ApplicationType)Enum.Parse(typeof(ApplicationType), f[3]),
        PhysicalDirectory = f[4],
        VirtualDirectory = f[5]
      };
      foreach (var port in f[6].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        entry.ListenAddresses.Add(new ListenAddress(ushort.Parse(port)));
      return entry;
    }
  }

  public static class Metabase
  {
    private static string FilePath
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UltiDev", "Metabase.txt"); }
    }

    public static WebAppEntry[] GetAllApplications(bool includeSystemApps)
    {
      if (!File.Exists(FilePath)) return new WebAppEntry[0];
      return File.ReadAllLines(FilePath).Where(l => l.Length > 0).Select(WebAppEntry.FromLine).ToArray();
    }

    public static WebAppEntry GetWebAppEntry(Guid id)
    {
      return GetAllApplications(true).FirstOrDefault(a => a.ID == id) ?? new WebAppEntry(id);
    }

    public static void UnregisterApplication(Guid id)
    {
      var apps = GetAllApplications(true);
      Save(apps.Where(a => a.ID != id));
      foreach (var app in apps.Where(a => a.ID == id))
        Console.WriteLine($"UWS: unregistered web application \"{app.ApplicationName}\" ({id})");
    }

    public static void RegisterApplication(RuntimeVersion runtime, bool run32bitOnX64, ProcessIdentity identity, WebAppEntry entry)
    {
      Save(GetAllApplications(true).Where(a => a.ID != entry.ID).Concat(new[] { entry }));
      Console.WriteLine($"UWS: registered web application \"{entry.ApplicationName}\" ({entry.ID}): {entry.AppType}, " +
        $"files in {entry.PhysicalDirectory}, virtual directory \"/{entry.VirtualDirectory}\", " +
        $"port(s) {string.Join(",", entry.ListenAddresses.Select(a => a.Port))}, {runtime}, 32-bit on x64 {run32bitOnX64}, identity {identity}");
    }

    private static void Save(IEnumerable<WebAppEntry> apps)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
      File.WriteAllLines(FilePath, apps.Select(a => a.ToLine()));
    }
  }
}

namespace UWS.Framework
{
  public class ListenAddress
  {
    public ListenAddress(ushort port) { Port = port; }

    public ushort Port { get; private set; }
  }
}
