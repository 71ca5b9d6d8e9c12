using System.Configuration;

namespace WebsiteHelper.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>Mono saves a setting that still has its default value as empty: each value is set again before saving.</summary>
        public override void Save()
        {
            foreach (SettingsProperty property in Properties) this[property.Name] = this[property.Name];
            base.Save();
        }
    }
}
