using System.Configuration;

namespace Calratro
{
    /// <summary>
    /// The drive that DriveInformation watches: driveLabel and DoAAA from the config, driveName
    /// set once the drive is found.
    /// </summary>
    public class Options
    {
        public static string driveName = "";
        public static string driveLabel = ConfigurationManager.AppSettings["DriveLabel"];
        public static bool DoAAA = bool.Parse(ConfigurationManager.AppSettings["DoAAA"]);
    }
}
