using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs the programs from the run folder and the tools beside them.</summary>
    internal static class Run
    {
        internal static readonly string Folder = FindRunFolder();

        private static string FindRunFolder()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Database.sql")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "run");
        }

        /// <summary>A new working folder with its own database made from the schema.</summary>
        internal static string NewWorkingFolder()
        {
            var dir = Directory.CreateTempSubdirectory("calratro").FullName;
            Tool("sh", "-c \"sqlite3 Database.db < '" + Path.Combine(Folder, "..", "Database.sql") + "'\"", dir);
            return dir;
        }

        /// <summary>Starts a program of the run folder; what it prints is added to output.</summary>
        internal static Process Start(string program, string args, string workingFolder, StringBuilder output = null)
        {
            var start = new ProcessStartInfo(Path.Combine(Folder, program), args)
            {
                WorkingDirectory = workingFolder,
                RedirectStandardOutput = true
            };
            var process = Process.Start(start);
            process.OutputDataReceived += (sender, e) =>
            {
                if (output != null)
                    lock (output)
                        output.AppendLine(e.Data);
            };
            process.BeginOutputReadLine();
            return process;
        }

        internal static string Printed(StringBuilder output)
        {
            lock (output)
                return output.ToString();
        }

        /// <summary>Runs a tool to its end and gives what it printed, standard error after standard output.</summary>
        internal static string Tool(string fileName, string args, string workingFolder)
        {
            var start = new ProcessStartInfo(fileName, args)
            {
                WorkingDirectory = workingFolder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }

        internal static string Sql(string workingFolder, string query) => Tool("sqlite3", "Database.db \"" + query + "\"", workingFolder).Trim();

        /// <summary>Writes a DICOM file from a dcmdump text with dump2dcm, in the transfer syntax that option names (+te, +ti, +tb).</summary>
        internal static void Dicom(string dump, string path, string option)
        {
            var text = Path.GetTempFileName();
            File.WriteAllText(text, dump);
            Tool("dump2dcm", option + " " + text + " " + path, Path.GetTempPath());
            Assert.True(File.Exists(path), "dump2dcm wrote no " + path);
        }

        internal static void WaitFor(Func<bool> condition, string what)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting for " + what);
        }
    }
}
