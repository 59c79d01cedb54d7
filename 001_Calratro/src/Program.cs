using System;
using System.Configuration;
using System.Threading;

namespace Calratro
{
    internal class Program
    {
        /// <summary>
        /// Starts the modality worklist server on the configured port and AE title; Ctrl+C stops it.
        /// </summary>
        private static void Main(string[] args)
        {
            var options = new Options();
            var provider = new DicomWorklistProvider(int.Parse(ConfigurationManager.AppSettings["WorklistPort"]),
                ConfigurationManager.AppSettings["WorklistAET"]);
            provider.Listen();
            Console.CancelKeyPress += (sender, e) => provider.Stop();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
