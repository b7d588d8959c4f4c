/*
 * Keeps the user's choices between runs through the .NET application settings system. Each
 * property reads and writes the base class's string-keyed indexer. Its attributes make the
 * property user-scoped and give, as text, the default it has before anything is saved. Default is
 * the one shared instance.
 */
using System.Configuration;

namespace Fenreza.Properties {
    /// <summary>
    /// The user's preferences, kept between runs: the selected tabs, the meter menus, the trip
    /// energy and the serial port of the last BMS found.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the instance so its settings can be read and written from more than
        /// one thread.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Values outlast the run only after Save is called on this instance; this class never
        /// calls it itself.
        /// </summary>
        public static Settings Default {
            get { return defaultInstance; }
        }

        // A first start has no saved port, so the ports are scanned.
        [UserScopedSetting, DefaultSettingValue(LithiumateProGUI.NoneStr)]
        public string PortName {
            // The indexer returns object, so each getter casts to the property's type. The indexer
            // looks up settings by property name, so a key that differs from the declared property
            // throws.
            get { return (string)this["PortName"]; }
            set { this["PortName"] = value; }
        }

        /// <summary>
        /// The tab indices start at 0 for the first tab. They are not range-checked here.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedMainTab {
            get { return (int)this["SelectedMainTab"]; }
            set { this["SelectedMainTab"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedMonitorTab {
            get { return (int)this["SelectedMonitorTab"]; }
            set { this["SelectedMonitorTab"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedConfigTab {
            get { return (int)this["SelectedConfigTab"]; }
            set { this["SelectedConfigTab"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedTestTab {
            get { return (int)this["SelectedTestTab"]; }
            set { this["SelectedTestTab"] = value; }
        }

        // Range defaults are the text of one of the menu items.
        [UserScopedSetting, DefaultSettingValue("100 A")]
        public string SourceCurrentMeterRange {
            get { return (string)this["SourceCurrentMeterRange"]; }
            set { this["SourceCurrentMeterRange"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("100 A")]
        public string LoadCurrentMeterRange {
            get { return (string)this["LoadCurrentMeterRange"]; }
            set { this["LoadCurrentMeterRange"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("10 kWh")]
        public string TripMeterRange {
            get { return (string)this["TripMeterRange"]; }
            set { this["TripMeterRange"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("Discharge only")]
        public string TripMeterMode {
            get { return (string)this["TripMeterMode"]; }
            set { this["TripMeterMode"] = value; }
        }

        /// <summary>
        /// Kept as text, like the menu ranges, even though its default is the number 1.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public string CaptureRate {
            get { return (string)this["CaptureRate"]; }
            set { this["CaptureRate"] = value; }
        }

        /// <summary>
        /// The default text "0" is converted to 0.0f, so the trip energy starts at zero until a
        /// value has been saved.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public float TripEnergy {
            get { return (float)this["TripEnergy"]; }
            set { this["TripEnergy"] = value; }
        }

        /// <summary>
        /// Bool defaults are parsed from "False", so each option starts off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SortHistogramChBx {
            get { return (bool)this["SortHistogramChBx"]; }
            set { this["SortHistogramChBx"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowPeakValues {
            get { return (bool)this["ShowPeakValues"]; }
            set { this["ShowPeakValues"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowCellBoardTemperature {
            get { return (bool)this["ShowCellBoardTemperature"]; }
            set { this["ShowCellBoardTemperature"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MiddleMeterPower {
            get { return (bool)this["MiddleMeterPower"]; }
            set { this["MiddleMeterPower"] = value; }
        }
    }
}
