/*
 * Reads each setting by key from the appSettings section into a new instance. Load sets every
 * field, so the field defaults apply only to instances not made by Load.
 */
using System;
using System.Configuration;
using LighthouseShared;

namespace Lighthouse
{
    /// <summary>
    /// The program's settings, from the appSettings of Lighthouse.exe.config.
    /// </summary>
    public class Settings
    {
        public string OwnerScreenName;
        public string OwnerPassword;
        public string CCOMScreenName;
        public string CCOMPassword;
        public string Room;
        public ushort Exchange = 4;
        public LogLevel LogLevel = LogLevel.Normal;

        public static Settings Load()
        {
            var appsettings = ConfigurationManager.AppSettings;
            Settings settings = new Settings();
            settings.OwnerScreenName = appsettings["OwnerScreenName"];
            settings.OwnerPassword = appsettings["OwnerPassword"];
            settings.CCOMScreenName = appsettings["CCOMScreenName"];
            settings.CCOMPassword = appsettings["CCOMPassword"];
            settings.Room = appsettings["Room"];
            // A missing Exchange key gives 0, because Convert.ToUInt16 returns 0 for null. A
            // missing or unknown LogLevel value makes Enum.Parse throw.
            settings.Exchange = Convert.ToUInt16(appsettings["Exchange"]);
            settings.LogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), appsettings["LogLevel"]);
            return settings;
        }
    }
}
