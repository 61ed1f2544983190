namespace qualavex.agent.net.Properties {

    /// <summary>
    /// The client's user settings: the debug console, the Metro window set, the server it connects to at
    /// start, and whether the setup wizard is still to run.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Debugger {
            get {
                return ((bool)(this["Debugger"]));
            }
            set {
                this["Debugger"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Metro {
            get {
                return ((bool)(this["Metro"]));
            }
            set {
                this["Metro"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string cServerHost {
            get {
                return ((string)(this["cServerHost"]));
            }
            set {
                this["cServerHost"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool cSetup {
            get {
                return ((bool)(this["cSetup"]));
            }
            set {
                this["cSetup"] = value;
            }
        }
    }
}
