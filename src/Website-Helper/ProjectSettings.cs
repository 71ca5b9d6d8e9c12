/*
 * Holds one project's options as plain properties in nested groups, and tags each boolean option
 * with the heading it belongs under. ProjectSettingsMethods reads that tag back by property name
 * through reflection, so a caller can sort options by heading from the name alone. A name that
 * matches no property, or a property without the tag, falls under Optional.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WebsiteHelper
{
    /// <summary>
    /// Each group property starts with its own new instance, so a freshly built ProjectSettings has
    /// no null group until a setter assigns one.
    /// </summary>
    public class ProjectSettings
    {
        public WebsiteSettings WebsiteSettings { get; set; } = new WebsiteSettings();
        public Dictionary<string, string> UrlSettings { get; set; } = new Dictionary<string, string>();
        public ErrorSettings ErrorSettings { get; set; } = new ErrorSettings();
        public MultiLanguageSettings MultiLanguageSettings { get; set; } = new MultiLanguageSettings();
        public FTPSettings FTPSettings { get; set; } = new FTPSettings();

        /// <summary>
        /// CheckForChangedUrls is the only option that starts true; every other boolean here starts
        /// false.
        /// </summary>
        [SettingState(ProjectSettingsState.Recommended)] public bool CheckForChangedUrls { get; set; } = true;
        [SettingState(ProjectSettingsState.Recommended)] public bool CleanMobiriseProject { get; set; }
        [SettingState(ProjectSettingsState.Recommended)] public bool UseAlwaysHttps { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool UseAlwaysWWW { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool NotAccessibleIndexPage { get; set; }
        [SettingState(ProjectSettingsState.Recommended)] public bool UseBrowserCache { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool UseLazyLoadForScriptAndStyles { get; set; }
        [SettingState(ProjectSettingsState.Experimental)] public bool UseUltimateLazyLoadForScriptAndStyles { get; set; }
        [SettingState(ProjectSettingsState.Recommended)] public bool MinifyJS { get; set; }
        [SettingState(ProjectSettingsState.Recommended)] public bool MinifyCSS { get; set; }
        [SettingState(ProjectSettingsState.Recommended)] public bool VersioningScripts { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool PreloadFonts { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool InsertDirectFrom { get; set; }
        [SettingState(ProjectSettingsState.Recommended)] public bool OptimizeImages { get; set; }
        [SettingState(ProjectSettingsState.Experimental)] public bool AddServiceWorker { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool AddLangTag { get; set; }
        [SettingState(ProjectSettingsState.Optional)] public bool CheckCanonical { get; set; }
        /// <summary>
        /// IsDebug is the only option tagged Debug, the last heading in ProjectSettingsState.
        /// </summary>
        [SettingState(ProjectSettingsState.Debug)] public bool IsDebug { get; set; }
    }

    public class WebsiteSettings
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string ContactSender { get; set; }
        public string BaseUrl { get; set; }
        public string PrimaryColor { get; set; }
    }

    public class ErrorSettings
    {
        public ErrorSettingType ErrorSettingType { get; set; }
        /// <summary>
        /// Value starts as an empty string rather than null, and ErrorSettingType starts as Url
        /// because Url is the enum's zero member.
        /// </summary>
        public string Value { get; set; } = "";
    }

    public enum ErrorSettingType { Url, Content }

    public class MultiLanguageSettings
    {
        public bool Active { get; set; }
        public string DefaultLanguage { get; set; }
    }

    public class FTPSettings
    {
        public bool Active { get; set; }
        public string Host { get; set; }
        public string UserName { get; set; }
        public string PasswordPlain { get; set; }
    }

    /// <summary>The headings under which the editor groups the options, in this order.</summary>
    public enum ProjectSettingsState { Recommended, Optional, Experimental, Debug }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingStateAttribute : Attribute
    {
        public SettingStateAttribute(ProjectSettingsState state) { State = state; }
        public ProjectSettingsState State { get; }
    }

    public static class ProjectSettingsMethods
    {
        /// <summary>
        /// The runtime type of settings is searched for a public instance property whose name
        /// matches exactly, case included. For example, "IsDebug" gives Debug, and
        /// "WebsiteSettings" gives Optional because that property carries no SettingState
        /// attribute. An unknown name also gives Optional, because GetProperty returns null. A null
        /// settings throws before any lookup.
        /// </summary>
        public static ProjectSettingsState GetSettingState(this ProjectSettings settings, string name)
        {
            return settings.GetType().GetProperty(name)?.GetCustomAttribute<SettingStateAttribute>()?.State ?? ProjectSettingsState.Optional;
        }
    }
}
