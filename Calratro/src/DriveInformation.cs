/*
 * Counts image, appointment and AAA files by extension in the top folder of a drive picked out by
 * its volume label, and records the drive's free space. Constructing it with options and a
 * callback reports whether the appointment count or the number of files in the local images folder
 * has changed since the previous check. Those last counts are static, so each new instance
 * compares against the instance before it, and the parameterless constructor resets them to zero.
 * Static helpers check for the drive by label and delete files by extension.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Logs;

namespace Calratro
{
    /// <summary>
    /// Called with flags telling which of the two file sets changed since the last check.
    /// </summary>
    public delegate void LoadListsDel(bool gdtChanged, bool imagesChanged);

    public class DriveInformation
    {
        /// <summary>
        /// Static so the baselines survive between instances; each check is compared with the one
        /// before it.
        /// </summary>
        private static int lastGDTCount;
        private static int lastImagefolderCount;
        private bool driveOn;


        private bool isCDDrive;

        /// <summary>
        /// Resetting the baselines to zero means the next check reports a change whenever either
        /// count is nonzero.
        /// </summary>
        public DriveInformation()
        {
            lastImagefolderCount = 0;
            lastGDTCount = 0;
            NImages = 0;
            NGDTs = 0;
            FreeSpace = 0;
            NAAA = 0;
        }

        public DriveInformation(Options op, LoadListsDel gdtCallback)
        {
            try
            {
                // DriveConnected sets Options.driveName and FreeSpace, so it must run before the
                // drive folder is listed.
                driveOn = DriveConnected();
                if (driveOn)
                    foreach (var fi in Directory.GetFiles(Options.driveName))
                    {
                        var ext = Path.GetExtension(fi).ToLower();
                        // Extensions are compared in lower case, so ".DCM" and ".Gdt" are counted
                        // as well.
                        if (ext == ".dcm" || ext == ".sst")
                            NImages++;
                        else if (ext == ".gdt" || ext == ".cgdt")
                            NGDTs++;
                        else if (ext == ".aaa" || ext == ".AAA")
                            NAAA++;
                    }
                else
                {
                    NImages = 0;
                    NGDTs = 0;
                    FreeSpace = 0;
                    NAAA = 0;
                }

                var gdtChanged = false;
                var imagesChanged = false;

                // When the drive is absent NGDTs is 0, so a drive that was removed after holding
                // files also reports a change.
                if (lastGDTCount != NGDTs)
                {
                    lastGDTCount = NGDTs;
                    gdtChanged = true;
                }

                // Counts every file in the images folder under the application base directory,
                // whatever its extension; if the folder is missing this throws, the error is
                // logged and the callback is not called.
                var count = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images")).Count();
                if (lastImagefolderCount != count)
                {
                    lastImagefolderCount = count;
                    imagesChanged = true;
                }

                // The callback runs synchronously inside the constructor, before the caller has
                // the instance.
                gdtCallback(gdtChanged, imagesChanged);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLine(ex, "DriveInformation");
            }
        }

        public float FreeSpace { get; set; }
        public int NImages { get; set; }
        public int NGDTs { get; set; }
        public int NAAA { get; set; }

        public bool IsCDDrive
        {
            get { return isCDDrive; }
        }

        public bool DriveOn
        {
            get { return driveOn; }
        }

        /// <summary>
        /// Picks the first ready drive whose volume label matches Options.driveLabel, ignoring
        /// case; an empty label always gives false.
        /// </summary>
        public bool DriveConnected()
        {
            if (Options.driveLabel == "")
                return false;
            foreach (var d in DriveInfo.GetDrives())
                if (d.IsReady)
                    try
                    {
                        if (d.VolumeLabel.ToUpper() == Options.driveLabel.ToUpper())
                        {
                            Options.driveName = d.Name;
                            if (d.DriveType == DriveType.CDRom)
                                isCDDrive = true;
                            else
                                isCDDrive = false;
                            // Converts bytes to gibibytes, e.g. 5,368,709,120 bytes gives 5.0.
                            FreeSpace = (float) d.TotalFreeSpace/1024/1024/1024;
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reading a drive's label can throw; the error is logged and the search
                        // moves on to the next drive.
                        ErrorLog.WriteLine(ex, "DriveConnected");
                    }
            return false;
        }

        /// <summary>
        /// Unlike DriveConnected, this compares labels case-sensitively, does not check IsReady and
        /// leaves Options.driveName unchanged.
        /// </summary>
        public static bool isDriveConnected(Options op)
        {
            if (Options.driveLabel == "")
                return false;
            foreach (var d in DriveInfo.GetDrives())
                try
                {
                    if (d.VolumeLabel == Options.driveLabel)
                        return true;
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteLine(ex, "isDriveConnected");
                }
            return false;
        }

        /// <summary>
        /// Gives e.g. "Images: 3 AAA files: 1  Appointments: 2  Free Space: 12.50 GB", with the AAA
        /// part only when Options.DoAAA is set; the decimal separator follows the current culture.
        /// </summary>
        public string StatusString()
        {
            var sb = new StringBuilder();
            sb.Append("Images: ");
            sb.Append(NImages.ToString());
            if (Options.DoAAA)
            {
                sb.Append(" AAA files: ");
                sb.Append(NAAA.ToString());
            }
            sb.Append("  Appointments: ");
            sb.Append(NGDTs.ToString());
            sb.Append("  Free Space: ");
            sb.Append(FreeSpace.ToString("0.00"));
            sb.Append(" GB");
            return sb.ToString();
        }

        /// <summary>
        /// type is compared with the lower-case extension including its dot, such as ".gdt", and
        /// "*" deletes every file; only the top folder is searched, and each failed delete is
        /// logged without stopping the loop.
        /// </summary>
        public static void DeleteFiles(string type, string driveName)
        {
            if (!Directory.Exists(driveName))
                return;
            foreach (var fi in Directory.GetFiles(driveName))
            {
                var ext = Path.GetExtension(fi).ToLower();
                try
                {
                    if (ext == type || type == "*")
                        File.Delete(fi);
                }
                catch (Exception ex)
                {
                    ErrorLog.WriteLine(ex, "DeleteFiles");
                }
            }
        }
    }
}
