using System;
using System.Configuration;

namespace QuavoNor.Properties {
    
    /// <summary>
    /// Mono's LocalFileSettingsProvider loses the user-scoped values of the program's own config
    /// file (mode, level and useICCard, as Installer1 writes them) and gives their defaults; there
    /// they are taken from that file.
    /// </summary>
    [SettingsProvider(typeof(Settings.ConfigFileSettingsProvider))]
    internal sealed partial class Settings {
        
        internal class ConfigFileSettingsProvider : LocalFileSettingsProvider {
            
            public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection) {
                SettingsPropertyValueCollection values = base.GetPropertyValues(context, collection);
                ClientSettingsSection section = ConfigurationManager.GetSection("userSettings/" + context["GroupName"]) as ClientSettingsSection;
                if (section != null && Type.GetType("Mono.Runtime") != null) {
                    foreach (SettingElement element in section.Settings) {
                        if (values[element.Name] != null) {
                            values[element.Name].SerializedValue = element.Value.ValueXml.InnerText;
                        }
                    }
                }
                return values;
            }
        }
    }
}
