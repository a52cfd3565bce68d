/*
 * The user's saved choices: the network adapter's address, the log file and whether it is
 * written, and the language index of the Common tab. MainForm reads them at start and writes them
 * through Save whenever one of them changes.
 */
using System.Configuration;

namespace ZenroTix.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("-1")]
        public int IndexLanguage
        {
            get { return (int)this["IndexLanguage"]; }
            set { this["IndexLanguage"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string IPAddress
        {
            get { return (string)this["IPAddress"]; }
            set { this["IPAddress"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LogFilename
        {
            get { return (string)this["LogFilename"]; }
            set { this["LogFilename"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool EnableFileLogging
        {
            get { return (bool)this["EnableFileLogging"]; }
            set { this["EnableFileLogging"] = value; }
        }
    }
}
