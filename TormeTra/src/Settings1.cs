namespace TormeTra
{
    /// <summary>
    /// The program's settings, read from the applicationSettings of its config as a generated
    /// settings class does.
    /// </summary>
    internal sealed class Settings1 : System.Configuration.ApplicationSettingsBase
    {
        private static Settings1 defaultInstance = (Settings1)Synchronized(new Settings1());

        public static Settings1 Default
        {
            get { return defaultInstance; }
        }

        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool Debug
        {
            get { return (bool)this["Debug"]; }
        }
    }
}
