/*
 * Encrypts or decrypts a file by running CalratroEnc.exe from the current working directory with
 * semicolon-separated arguments: the mode letter, input path, output path and key. Each call waits
 * up to six minutes and kills the process if it is still running. Errors are logged rather than
 * thrown, so callers get no sign of success or failure.
 */
using System;
using Logs;
using System.Diagnostics;
using System.IO;

namespace Calratro
{
    internal static class Encryption
    {
        const string key = "<ENCRYPTION_KEY>";

        public static void EncryptFile(string inputFile, string cryptFile)
        {
            try
            {
                var start = new ProcessStartInfo();
                start.Arguments = "E;" + inputFile + ";" + cryptFile + ";<ENCRYPTION_KEY_PREFIX>" + key;
                start.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");

                using var e = new Process();
                e.StartInfo = start;
                e.Start();

                // 360000 ms is six minutes; the call blocks the calling thread for up to that
                // long.
                e.WaitForExit(360000);

                if (!e.HasExited)
                    e.Kill();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "EncryptFile");
            }
        }

        public static void DecryptFile(string inputFile, string decryptedFile)
        {
            try
            {
                var start = new ProcessStartInfo();
                start.Arguments = "D;" + inputFile + ";" + decryptedFile + ";<ENCRYPTION_KEY_PREFIX>" + key;
                start.FileName = Path.Combine(Directory.GetCurrentDirectory(), "CalratroEnc.exe");
                // Runs without the shell and without a console window, while EncryptFile leaves
                // these settings at their defaults.
                start.UseShellExecute = false;
                start.CreateNoWindow = true;

                using var e = new Process();
                e.StartInfo = start;
                e.Start();
                e.WaitForExit(360000);
                if (!e.HasExited)
                    e.Kill();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "DecryptFile");
            }
        }
    }
}
