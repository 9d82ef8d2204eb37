/*
 * Stand-in for the MTC terminal devices (temperature and card readers) on a serial bus; not the
 * device firmware. It opens the other end of a serial line (a pty made by socat) and answers the
 * command frames that fenrilio.mtc.core writes, "NAME,address[,args]*CHK\r\n", for the addresses it
 * is given. Each device keeps its own clock, staff (card) list and temperature limits, and the
 * replies are computed from the request and that state. The checksum is the XOR of the characters
 * before '*', as two hex digits.
 *
 * Card reads come from the user: lines "address,card,temperature,envTemperature" on standard input
 * or in a file (followed as it grows). A read waits on its device until ENTRYGET reports it and
 * FREEENTRY lets the person in. While a FREEPASS is open on a device, the next line for it is the
 * person who passes (its card is ignored); with none within 12 s, FREEPASS gets no answer.
 *
 * Usage: mono MtcDevice.exe <serial line> <address>[,<address>...] [input file]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace MtcDevice
{
    class Device
    {
        public TimeSpan ClockOffset = TimeSpan.Zero;
        public List<long> Staff = new List<long>();
        public string TempMin = "28.00", TempMax = "37.50";
        public Queue<string[]> Reads = new Queue<string[]>();
        public bool PassOpen;
        public string[] Passed;
        public DateTime Clock => DateTime.Now + ClockOffset;
    }

    static class Program
    {
        static readonly Dictionary<int, Device> devices = new Dictionary<int, Device>();
        static readonly object sync = new object();
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MtcDevice.exe <serial line> <address>[,<address>...] [input file]");
                return 2;
            }
            foreach (var a in args[1].Split(','))
                devices[int.Parse(a)] = new Device();
            TextReader input = args.Length > 2 ? new StreamReader(new FileStream(args[2], FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)) : Console.In;
            new Thread(() => ReadInput(input, args.Length > 2)) { IsBackground = true }.Start();

            using (var reader = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1))
            using (var writer = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
            {
                Console.WriteLine("MTC device stand-in on {0}, addresses {1}", args[0], args[1]);
                var line = new StringBuilder();
                int b;
                while ((b = reader.ReadByte()) >= 0)
                {
                    if (b == '\r') continue;
                    if (b != '\n') { line.Append((char)b); continue; }
                    var frame = line.ToString();
                    line.Clear();
                    var reply = Answer(frame);
                    if (reply == null) continue;
                    reply = reply + "*" + Checksum(reply);
                    Console.WriteLine("<- {0}\n-> {1}", frame, reply);
                    var bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                    writer.Write(bytes, 0, bytes.Length);
                    writer.Flush();
                }
            }
            return 0;
        }

        static string Checksum(string data)
        {
            int x = 0;
            foreach (char c in data) x ^= c;
            return x.ToString("X2");
        }

        /// <summary>The reply body to a frame, or null when no device of this bus answers it.</summary>
        static string Answer(string frame)
        {
            var star = frame.LastIndexOf('*');
            if (star < 0 || Checksum(frame.Substring(0, star)) != frame.Substring(star + 1).Trim())
            {
                Console.WriteLine("<- {0} (bad frame, ignored)", frame);
                return null;
            }
            var f = frame.Substring(0, star).Split(',');
            Device d;
            if (f.Length < 2 || !int.TryParse(f[1], out var address) || !devices.TryGetValue(address, out d))
                return null;
            var name = f[0];
            lock (sync)
            {
                switch (name)
                {
                    case "ENTRYGET":
                        var read = d.Reads.Count > 0 ? d.Reads.Peek() : new[] { "", "0", "0.00", "0.00" };
                        return string.Join(",", name, Time(d), Date(d), read[1], read[2], read[3], "0");
                    case "FREEENTRY":
                        if (d.Reads.Count > 0) Console.WriteLine("device {0}: entry freed for card {1}", address, d.Reads.Dequeue()[1]);
                        return name + ",OK";
                    case "FREEPASS":
                        d.PassOpen = true;
                        d.Passed = null;
                        Console.WriteLine("device {0}: open for a quick pass, waiting for a line \"{0},0,temperature,envTemperature\"", address);
                        var until = DateTime.Now.AddSeconds(12);
                        while (d.Passed == null && DateTime.Now < until)
                            Monitor.Wait(sync, 100);
                        d.PassOpen = false;
                        if (d.Passed == null) return null;
                        return string.Join(",", name, Time(d), Date(d), d.Passed[2], d.Passed[3], "0");
                    case "GETINC":
                        return name + "," + d.Staff.Count;
                    case "STAFFCLR":
                        d.Staff.Clear();
                        Console.WriteLine("device {0}: staff cleared", address);
                        return name + ",OK";
                    case "STAFFADD":
                        var ids = new List<long>();
                        foreach (var s in f.Skip(3))
                            if (long.TryParse(s, out var id)) ids.Add(id);
                        if (f.Length < 3 || f[2] != ids.Count.ToString() || ids.Count != f.Length - 3)
                            return name + ",NOK";
                        d.Staff.AddRange(ids);
                        Console.WriteLine("device {0}: staff = {1}", address, string.Join(",", d.Staff));
                        return name + ",OK";
                    case "RTCRD":
                        return string.Join(",", name, Time(d), Date(d));
                    case "RTCWR":
                        if (f.Length < 4 || !DateTime.TryParseExact(f[3] + " " + f[2], "dd/MM/yyyy HH:mm:ss", inv, DateTimeStyles.None, out var clock))
                            return name + ",NOK";
                        d.ClockOffset = clock - DateTime.Now;
                        return name + ",OK";
                    case "TEMPLIMITS1WR":
                        if (f.Length < 4 || !decimal.TryParse(f[2], NumberStyles.Number, inv, out var min)
                            || !decimal.TryParse(f[3], NumberStyles.Number, inv, out var max) || min >= max)
                            return name + ",NOK";
                        d.TempMin = f[2];
                        d.TempMax = f[3];
                        return name + ",OK";
                    case "TEMPLIMITS1RD":
                        return string.Join(",", name, d.TempMin, d.TempMax);
                    case "PRODRST":
                        devices[address] = new Device();
                        return name + ",OK";
                    default:
                        return name + ",NOK";
                }
            }
        }

        static string Time(Device d) => d.Clock.ToString("HH:mm:ss", inv);
        static string Date(Device d) => d.Clock.ToString("dd/MM/yyyy", inv);

        /// <summary>Turns lines "address,card,temperature,envTemperature" into card reads.</summary>
        static void ReadInput(TextReader input, bool follow)
        {
            while (true)
            {
                var line = input.ReadLine();
                if (line == null)
                {
                    if (!follow) return;
                    Thread.Sleep(200);
                    continue;
                }
                var f = line.Split(',').Select(s => s.Trim()).ToArray();
                Device d;
                if (f.Length != 4 || !int.TryParse(f[0], out var address) || !long.TryParse(f[1], out _) || !devices.TryGetValue(address, out d))
                {
                    if (line.Trim().Length > 0) Console.WriteLine("ignored \"{0}\": give address,card,temperature,envTemperature for a device of this bus", line);
                    continue;
                }
                lock (sync)
                {
                    if (d.PassOpen && d.Passed == null)
                        d.Passed = f;
                    else
                        d.Reads.Enqueue(f);
                    Monitor.PulseAll(sync);
                    Console.WriteLine("device {0}: {1}", address, d.Passed == f ? "quick pass" : "card " + f[1] + " read");
                }
            }
        }
    }
}
