using System.Configuration;

namespace ML2Mini.Properties
{
    /// <summary>
    /// The ECU chosen last, saved per user and selected again at the next start.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int SelectedEcu
        {
            get { return (int)this["SelectedEcu"]; }
            set { this["SelectedEcu"] = value; }
        }
    }
}
