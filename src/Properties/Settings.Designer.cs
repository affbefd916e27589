using System;
using System.Linq;

namespace CabuDrawerMachine.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "14.0.0.0")]
    public sealed class Settings : global::System.Configuration.ApplicationSettingsBase, ValviVik.ATR.Hardware.ISettingsHelper, ValviVik.ATR.Hardware.IProvideSettingsChoices {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        private static System.Collections.Generic.Dictionary<int, Settings> _cribSettings = new System.Collections.Generic.Dictionary<int, Settings>();
        
        private static string[] _readOnly = new string[]
        {
            nameof(LockComPort),
            nameof(SwitchComPort),
        };

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("COM1")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public string LockComPort {
            get {
                return ((string)(this["LockComPort"]));
            }
            set {
                this["LockComPort"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("COM2")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public string SwitchComPort {
            get {
                return ((string)(this["SwitchComPort"]));
            }
            set {
                this["SwitchComPort"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("4000")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public int DoorUnlockTime {
            get {
                return ((int)(this["DoorUnlockTime"]));
            }
            set {
                this["DoorUnlockTime"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public bool ForceMachineOptions {
            get {
                return ((bool)(this["ForceMachineOptions"]));
            }
            set {
                this["ForceMachineOptions"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public int OpenAlarmDelay {
            get {
                return ((int)(this["OpenAlarmDelay"]));
            }
            set {
                this["OpenAlarmDelay"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public int OpenAlarmInterval {
            get {
                return ((int)(this["OpenAlarmInterval"]));
            }
            set {
                this["OpenAlarmInterval"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public int OpenAlarmDuration {
            get {
                return ((int)(this["OpenAlarmDuration"]));
            }
            set {
                this["OpenAlarmDuration"] = value;
            }
        }

        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public bool IssueReturnAlarm {
            get {
                return ((bool)(this["IssueReturnAlarm"]));
            }
            set {
                this["IssueReturnAlarm"] = value;
            }
        }

		private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
		}
		
		private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
		}

        public global::System.Configuration.ApplicationSettingsBase GetDefaultSettings(System.Type machineType) {
            return Default;
        }

        public global::System.Configuration.ApplicationSettingsBase GetCribSettings(int crib, System.Type machineType) {

            if (!_cribSettings.ContainsKey(crib))
            {
                _cribSettings[crib] = new Settings{ SettingsKey = crib.ToString() };
            }

            return _cribSettings[crib];
        }

        public bool IsBrowsable(string propertyName) {
            return true;
        }

        public bool IsMasked(string propertyName) {
            return false;
        }

        public System.Collections.Generic.IEnumerable<string> GetAllCategories() {
            return new System.Collections.Generic.List<string>();
        }

        public string GetCategory(string propertyName) {
            return string.Empty;
        }

        public bool IsVisibleCentrally(string propertyName) {
            return true;
        }

        public System.Collections.Generic.IEnumerable<ValviVik.ATR.Hardware.SettingChoice> GetChoices(string propertyName) {
            if (propertyName.ToUpper().Contains("COMPORT"))
            {
                return ValviVik.ATR.MachineManagement.Utilities.GetAvailableComPorts();
            }

            return null;
        }
        
        public bool IsReadOnly(string propertyName) {
            return _readOnly.Any(r => string.Equals(r, propertyName, StringComparison.InvariantCultureIgnoreCase));
        }

        public int? GetCribType() {
            return 23;
        }
    }
}
