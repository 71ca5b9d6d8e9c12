namespace WebsiteHelper.Properties
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default => defaultInstance;

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RecentProjects
        {
            get { return ((string)(this["RecentProjects"])); }
            set { this["RecentProjects"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Fenrilin")]
        public string PublisherName
        {
            get { return ((string)(this["PublisherName"])); }
            set { this["PublisherName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://www.fenrilin.ch")]
        public string PublisherUrl
        {
            get { return ((string)(this["PublisherUrl"])); }
            set { this["PublisherUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://closure-compiler.appspot.com/compile")]
        public string ClosureCompilerUrl
        {
            get { return ((string)(this["ClosureCompilerUrl"])); }
            set { this["ClosureCompilerUrl"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://javascript-minifier.com/raw")]
        public string JavascriptMinifierUrl
        {
            get { return ((string)(this["JavascriptMinifierUrl"])); }
            set { this["JavascriptMinifierUrl"] = value; }
        }
    }
}
