namespace GaldaFen.Properties {
    
    internal sealed partial class Settings {
        
        public Settings() {
            // Mono's settings provider writes a setting that still has its default value as an
            // empty one; setting each value again before saving makes it write the real value.
            this.SettingsSaving += (sender, e) => {
                foreach (global::System.Configuration.SettingsProperty property in this.Properties) {
                    this[property.Name] = this[property.Name];
                }
            };
        }
    }
}
