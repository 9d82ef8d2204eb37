using System;
using System.Diagnostics;
using System.IO;
using Fenrilio.Compression;
using Fenrilio.Compression.xml;
using Xunit;

namespace Fenrilio.Tests
{
    public class CompressionTests
    {
        private static string Folder(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), "CompressionTests", name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void FirmwarePackageRoundTripsThroughAnEncryptedZip()
        {
            string package = Folder("package"), unpacked = Folder("unpacked"), zip = Path.Combine(Folder("zip"), "fw.zip");
            var header = new Header
            {
                Hardware = new Hardware { Product = "MTC", Version = "2.1" },
                Firmware = new Firmware { Version = "1.4.0", ReleaseDate = "2024-05-01", CompilationCharacteristic = "release" }
            };
            var serializer = new Serializer();
            Assert.True(serializer.Serialize(header, Path.Combine(package, "header.xml")));
            byte[] firmware = { 0x31, 0x40, 0x00, 0x04, 0xFF, 0x0A, 0x0D };
            File.WriteAllBytes(Path.Combine(package, "fw.bin"), firmware);

            ZipManager.Compress(package, zip, "s3cret pw");
            var list = Process.Start(new ProcessStartInfo("7z", "l -slt \"" + zip + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string listing = list.StandardOutput.ReadToEnd();
            list.WaitForExit();
            ZipManager.Decompress(zip, unpacked, "s3cret pw");

            Assert.Contains("Path = package/fw.bin", listing);
            Assert.Contains("Path = package/header.xml", listing);
            Assert.Equal(2, listing.Split(new[] { "Encrypted = +" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(unpacked, "fw.bin")));
            Header back = serializer.Deserialize<Header>(Path.Combine(unpacked, "header.xml"));
            Assert.Equal("MTC", back.Hardware.Product);
            Assert.Equal("2.1", back.Hardware.Version);
            Assert.Equal("1.4.0", back.Firmware.Version);
            Assert.Equal("2024-05-01", back.Firmware.ReleaseDate);
            Assert.Equal("release", back.Firmware.CompilationCharacteristic);
        }

        [Fact]
        public void DecompressThrowsWhenTheZipIsMissing()
        {
            string missing = Path.Combine(Folder("missing"), "none.zip");

            var e = Assert.Throws<FileNotFoundException>(() => ZipManager.Decompress(missing, Folder("out"), "pw"));
            Assert.Equal("Input file not found!", e.Message);
        }

        [Fact]
        public void DecompressThrowsOnAWrongPassword()
        {
            string package = Folder("wrong"), zip = Path.Combine(Folder("wrongzip"), "a.zip");
            File.WriteAllText(Path.Combine(package, "a.txt"), "a");
            ZipManager.Compress(package, zip, "right");

            var e = Assert.Throws<IOException>(() => ZipManager.Decompress(zip, Folder("wrongout"), "wrong"));
            Assert.Equal("7-Zip failed with exit code 2.", e.Message);
        }

        [Fact]
        public void CompressRefusesAPasswordWithAQuotationMark()
        {
            string package = Folder("quoted");
            File.WriteAllText(Path.Combine(package, "a.txt"), "a");

            Assert.Throws<ArgumentException>(() => ZipManager.Compress(package, Path.Combine(package, "a.zip"), "pa\"ss"));
            Assert.False(File.Exists(Path.Combine(package, "a.zip")));
        }
    }
}
