using System;
using System.Configuration;
using System.Data;
using System.Threading;

namespace Calratro
{
    internal class Program
    {
        /// <summary>
        /// "encrypt in out", "decrypt in out" and "delete type" do that and exit. Otherwise it starts
        /// the modality worklist server on the configured port and AE title, which Ctrl+C stops, and
        /// watches the drive every second, printing its status whenever it changes.
        /// </summary>
        private static void Main(string[] args)
        {
            var options = new Options();
            if (args.Length == 3 && args[0] == "encrypt")
            {
                Encryption.EncryptFile(args[1], args[2]);
                return;
            }
            if (args.Length == 3 && args[0] == "decrypt")
            {
                Encryption.DecryptFile(args[1], args[2]);
                return;
            }
            if (args.Length == 2 && args[0] == "delete")
            {
                if (new DriveInformation().DriveConnected())
                    DriveInformation.DeleteFiles(args[1], Options.driveName);
                return;
            }
            var provider = new DicomWorklistProvider(int.Parse(ConfigurationManager.AppSettings["WorklistPort"]),
                ConfigurationManager.AppSettings["WorklistAET"]);
            provider.Listen();
            Console.CancelKeyPress += (sender, e) => provider.Stop();
            string status = null;
            while (true)
            {
                var drive = new DriveInformation(options, LoadLists);
                if (drive.StatusString() != status)
                    Console.WriteLine(status = drive.StatusString());
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Reloads and prints the appointment list when the drive's appointment count changed, and
        /// today's study list when the images folder's count changed.
        /// </summary>
        private static void LoadLists(bool gdtChanged, bool imagesChanged)
        {
            if (gdtChanged)
                Print(FillLists.FillAppointmentList());
            if (imagesChanged)
                Print(FillLists.FillStudyList(DateTime.Today, DateTime.Today));
        }

        private static void Print(DataTable list)
        {
            if (list != null)
                foreach (DataRow row in list.Rows)
                    Console.WriteLine(string.Join(" ", row.ItemArray));
        }
    }
}
