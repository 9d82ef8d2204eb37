/*
 * Wraps an embedded 7-Zip program to create and extract password-protected zip archives. Compress
 * and Decompress follow the same order. They create a folder named zip under the user temp path
 * and write the program and its library there from resources. They then reject passwords
 * containing quotes, build a command line, run the process to completion, and finally delete both
 * files and the folder. Both methods share that one folder and its two files.
 */
namespace Fenrilio.Compression
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Resources;

    public class ZipManager
    {
        public static void Compress(string inputPath, string outPath, string password)
        {
            try
            {
                // The program and its library are written side by side in this folder.
                string tempPath = Path.Combine(Path.GetTempPath(), "zip");
                string zipAppPath = Path.Combine(tempPath, "7zG.exe");
                string zipAppPlugin = Path.Combine(tempPath, "7z.dll");

                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // Written on every call, replacing any copy left from an earlier run.
                ExportAppResource(zipAppPath);
                ExportAppPluginResource(zipAppPlugin);

                EnsureNoQuotes(password);
                // Command a adds inputPath to a zip-type archive at outPath, -bd turns off the
                // progress indicator and -p sets the password; for example out.zip, data.txt and
                // secret give: a -tzip "out.zip" "data.txt" -bd -p"secret".
                string cmdLine = string.Format("a -tzip \"{0}\" \"{1}\" -bd -p\"{2}\"", outPath, inputPath, password);
                Execute(zipAppPath, cmdLine);

                DeleteTemporary(zipAppPath, zipAppPlugin, tempPath);
            }
            catch
            {
                throw;
            }
        }

        public static void Decompress(string inPath, string outPath, string password)
        {
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), "zip");
                string zipAppPath = Path.Combine(tempPath, "7zG.exe");
                string zipAppPlugin = Path.Combine(tempPath, "7z.dll");

                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                // Fails early on a missing archive, before any program file is written.
                if (!File.Exists(inPath))
                {
                    throw new FileNotFoundException("Input file not found!");
                }

                ExportAppResource(zipAppPath);
                ExportAppPluginResource(zipAppPlugin);
                
                EnsureNoQuotes(password);
                // Command e extracts every entry into outPath without keeping folder paths, and -y
                // answers yes to prompts such as overwriting existing files.
                string cmdLine = string.Format("e \"{0}\" -o\"{1}\" -bd -p\"{2}\" -y", inPath, outPath, password);
                Execute(zipAppPath, cmdLine);

                DeleteTemporary(zipAppPath, zipAppPlugin, tempPath);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The password sits inside double quotes on the command line, so a quote in it would end
        /// that argument early; a null password passes and formats as an empty -p"" value.
        /// </summary>
        private static void EnsureNoQuotes(string password)
        {
            if (password != null && password.Contains("\""))
            {
                throw new ArgumentException("Password must not contain quotation marks.", "password");
            }
        }

        private static void Execute(string zipAppPath, string cmdLine)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.CreateNoWindow = false;
            processInfo.UseShellExecute = false;
            processInfo.FileName = zipAppPath;

            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.Arguments = cmdLine;

            try
            {
                // Blocks until the program exits; a nonzero exit code such as 2 becomes an
                // IOException reading "7-Zip failed with exit code 2."
                using (Process myProcess = Process.Start(processInfo))
                {
                    myProcess.WaitForExit();

                    if (myProcess.ExitCode != 0)
                    {
                        throw new IOException(string.Format("7-Zip failed with exit code {0}.", myProcess.ExitCode));
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Writes the bytes of Resource._7zG to path, overwriting any existing file; closing the
        /// writer also closes the underlying file stream.
        /// </summary>
        private static void ExportAppResource(string path)
        {
            byte[] bytes = Resource._7zG;
            BinaryWriter bw = new BinaryWriter(new StreamWriter(path, false).BaseStream);
            bw.Write(bytes);
            bw.Close();
        }

        /// <summary>
        /// Same steps as ExportAppResource, but for the library bytes in Resource._7z.
        /// </summary>
        private static void ExportAppPluginResource(string path)
        {
            byte[] bytes = Resource._7z;
            BinaryWriter bw = new BinaryWriter(new StreamWriter(path, false).BaseStream);
            bw.Write(bytes);
            bw.Close();
        }

        private static void DeleteTemporary(string zipAppPath, string zipAppPlugin, string tempPath)
        {
            if (File.Exists(zipAppPath))
            {
                File.Delete(zipAppPath);
            }

            if (File.Exists(zipAppPlugin))
            {
                File.Delete(zipAppPlugin);
            }

            // The folder is deleted last and without recursion, which only succeeds once it is
            // empty, hence the two file deletions first.
            if (Directory.Exists(tempPath))
            {
                Directory.Delete(tempPath);
            }
        }
    }
}
