namespace DORDETEC.Properties
{
    /// <summary>
    /// Application settings (section applicationSettings/DORDETEC.Properties.Settings of the
    /// application configuration file).
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Key of the HMAC that checks the licence requests (CipherTools.GenerateHmac).</summary>
        [System.Configuration.ApplicationScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string Integrity
        {
            get { return (string)this["Integrity"]; }
        }
    }
}
