// Part of the stand-ins for TI's BSLDEMO2.exe and MSP430Flasher.exe: reads the firmware files that they program.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

static class FirmwareFile
{
    // TI-TXT: "@ADDR" starts a segment, data lines hold hex bytes, "q" ends the file.
    // Returns the segments (start address, bytes), or null when the file is missing or is not TI-TXT.
    public static List<KeyValuePair<int, List<byte>>> ReadTiTxt(string path)
    {
        if (path == null || !File.Exists(path)) return null;
        var segments = new List<KeyValuePair<int, List<byte>>>();
        int value;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line == "q" || line == "Q") return segments.Count > 0 ? segments : null;
            if (line[0] == '@')
            {
                if (!int.TryParse(line.Substring(1), NumberStyles.AllowHexSpecifier, null, out value)) return null;
                segments.Add(new KeyValuePair<int, List<byte>>(value, new List<byte>()));
                continue;
            }
            if (segments.Count == 0) return null;
            foreach (string b in line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
            {
                if (b.Length != 2 || !int.TryParse(b, NumberStyles.AllowHexSpecifier, null, out value)) return null;
                segments[segments.Count - 1].Value.Add((byte)value);
            }
        }
        return null;
    }

    // Intel HEX: ":LLAAAATT<data>CC" records whose bytes add up to 0 (mod 256), ended by an end-of-file record (type 01).
    // Returns the number of data bytes, or -1 when the file is missing or is not Intel HEX.
    public static int ReadIntelHex(string path)
    {
        if (path == null || !File.Exists(path)) return -1;
        int count = 0, value;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0) return -1;
            var record = new byte[(line.Length - 1) / 2];
            int sum = 0;
            for (int i = 0; i < record.Length; i++)
            {
                if (!int.TryParse(line.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, null, out value)) return -1;
                record[i] = (byte)value;
                sum += value;
            }
            if (record.Length != record[0] + 5 || sum % 256 != 0 || record[3] > 5) return -1;
            if (record[3] == 1) return count;
            if (record[3] == 0) count += record[0];
        }
        return -1;
    }
}
