/*
 * Gives typed access to the program's configuration through ApplicationSettingsBase, with one
 * shared, synchronized instance in Default. The application-scoped values are read-only here and
 * fall back to the given defaults when the configuration lacks them. The resolution lists are kept
 * as comma-separated strings. DefaultExtMethod alone is user-scoped and writable, and a change to
 * it persists only after Save is called on the instance.
 */
using System.Configuration;

namespace PMTracer.TemporalAnalyst.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("0,1,5,10,30,60")]
        public string TimeResolutions => (string)this["TimeResolutions"];

        [ApplicationScopedSetting, DefaultSettingValue("15,30,60,120,240")]
        public string SpaceResolutions => (string)this["SpaceResolutions"];

        [ApplicationScopedSetting, DefaultSettingValue("激光雷达时序分析")]
        public string WindowTitle => (string)this["WindowTitle"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool Dignostic => (bool)this["Dignostic"];

        [ApplicationScopedSetting, DefaultSettingValue("http://127.0.0.1:8600/")]
        public string TerminalAddress => (string)this["TerminalAddress"];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool EnableMultiWaveLength => (bool)this["EnableMultiWaveLength"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool IsSingleChannel => (bool)this["IsSingleChannel"];

        [UserScopedSetting, DefaultSettingValue("0")]
        public int DefaultExtMethod
        {
            get { return (int)this["DefaultExtMethod"]; }
            set { this["DefaultExtMethod"] = value; }
        }
    }
}
