/*
 * Holds the application settings. Default is one shared, synchronised instance. The printer name
 * shown in the label group title is user-scoped and falls back to the default value in its
 * attribute when the user has none saved.
 */
namespace SudarHost.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ZebraPrinter")]
        public string ZebraPrinterName {
            get {
                return ((string)(this["ZebraPrinterName"]));
            }
            set {
                this["ZebraPrinterName"] = value;
            }
        }
    }
}
