// Example for 002: writes a firmware package (header.xml and a firmware file) to a folder, compresses it with a
// password, decompresses the zip elsewhere and reads the header back.
// Usage: CompressionExample.exe [work folder] [password]
using System;
using System.IO;
using Fenrilio.Compression;
using Fenrilio.Compression.xml;

static class Program
{
    static void Main(string[] args)
    {
        string work = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "compression-example");
        string password = args.Length > 1 ? args[1] : "secret";
        string package = Path.Combine(work, "package"), unpacked = Path.Combine(work, "unpacked"), zip = Path.Combine(work, "fw-1.4.0.zip");
        Directory.CreateDirectory(package);
        File.Delete(zip);

        var serializer = new Serializer();
        serializer.Serialize(new Header
        {
            Hardware = new Hardware { Product = "MTC", Version = "2.1" },
            Firmware = new Firmware { Version = "1.4.0", ReleaseDate = "2024-05-01", CompilationCharacteristic = "release" }
        }, Path.Combine(package, "header.xml"));
        File.WriteAllText(Path.Combine(package, "firmware.txt"), "@C000\n31 40 00 04\nq\n");

        ZipManager.Compress(package, zip, password);
        ZipManager.Decompress(zip, unpacked, password);

        Header header = serializer.Deserialize<Header>(Path.Combine(unpacked, "header.xml"));
        Console.WriteLine("{0}: {1} {2}, firmware {3} of {4} ({5})", zip, header.Hardware.Product, header.Hardware.Version,
            header.Firmware.Version, header.Firmware.ReleaseDate, header.Firmware.CompilationCharacteristic);
        Console.WriteLine("firmware.txt unchanged: {0}", File.ReadAllText(Path.Combine(unpacked, "firmware.txt")) == File.ReadAllText(Path.Combine(package, "firmware.txt")));
    }
}
