/*
 * Typed access to the program's settings through ApplicationSettingsBase. Each property reads or
 * writes the entry of the same name, and its attributes give the scope and the default used when
 * nothing is stored. The user-scoped values have setters, while the two site addresses are
 * application-scoped and have getters only.
 */
using System.Configuration;

namespace MeldeTro.Properties
{
    /// <summary>
    /// User settings are saved per user by Save(); the two site addresses are application settings
    /// that MeldeTro.exe.config may override.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that it can be used from several threads, and all
        /// callers share this single instance.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ESOPath
        {
            get { return (string)this["ESOPath"]; }
            set { this["ESOPath"] = value; }
        }

        /// <summary>
        /// Stored as a plain int and cast to the AutoStartMethod enum by App, so the default 0
        /// becomes that enum's zero value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int AutoStartMethod
        {
            get { return (int)this["AutoStartMethod"]; }
            set { this["AutoStartMethod"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HideAfterAutoStart
        {
            get { return (bool)this["HideAfterAutoStart"]; }
            set { this["HideAfterAutoStart"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long LatestAutoRecordDiscoverUnixTime
        {
            get { return (long)this["LatestAutoRecordDiscoverUnixTime"]; }
            set { this["LatestAutoRecordDiscoverUnixTime"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public long LatestSaleUnixTime
        {
            get { return (long)this["LatestSaleUnixTime"]; }
            set { this["LatestSaleUnixTime"] = value; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://us.marketsite.example")]
        public string NASiteUri
        {
            get { return (string)this["NASiteUri"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://eu.marketsite.example")]
        public string EUSiteUri
        {
            get { return (string)this["EUSiteUri"]; }
        }
    }
}
