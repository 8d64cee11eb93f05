namespace GalneLor.Properties {
    
    
    /// <summary>
    /// The user's settings of the client: which change log was last shown, and whether it shows
    /// after an update.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.0.0.0")]
        public string LastShownChangeLogVersion {
            get {
                return ((string)(this["LastShownChangeLogVersion"]));
            }
            set {
                this["LastShownChangeLogVersion"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowChangeLogOnUpdate {
            get {
                return ((bool)(this["ShowChangeLogOnUpdate"]));
            }
            set {
                this["ShowChangeLogOnUpdate"] = value;
            }
        }
    }
}
