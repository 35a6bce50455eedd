/*
 * Holds the application's UI language, stores it in UserConfig.LanguageCode and swaps the
 * localized string dictionary in the application resources. The constructor takes the saved code,
 * or maps the OS UI culture to a shipped language. InitializeLanguage then sets the default and
 * current-thread cultures and loads Strings.{code}.xaml without raising LanguageChanged.
 * ChangeLanguage does the same through the CurrentLanguage setter, which raises the event, then
 * saves the config and posts two messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using Hi.RalroTraKits;

namespace RalroTra_2025_win_desktop.Resources.Localization
{
    public class LanguageManager
    {
        public const string English = "en";
        public const string SimplifiedChinese = "zh-Hans";
        public const string TraditionalChinese = "zh-Hant";

        /// <summary>
        /// English until the constructor sets the startup language.
        /// </summary>
        private string _currentLanguage = English;
        private readonly UserService _userService;

        public string CurrentLanguage
        {
            get { return _currentLanguage; }
            // Writes the config and raises LanguageChanged only when the value actually differs.
            private set
            {
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    _userService.UserConfig.LanguageCode = _currentLanguage;
                    LanguageChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Gives English display names, while GetLanguageName below gives each language's own name.
        /// </summary>
        public static string GetLanguageDisplayName(string languageCode)
        {
            return languageCode switch
            {
                SimplifiedChinese => "Simplified Chinese",
                TraditionalChinese => "Traditional Chinese",
                English => "English",
                _ => languageCode
            };
        }

        /// <summary>
        /// Raised only through ChangeLanguage, never for the language chosen at startup.
        /// </summary>
        public event EventHandler LanguageChanged;

        public LanguageManager(UserService appService)
        {
            _userService = appService;
            // 使用构造函数注入的服务
            var savedLanguage = _userService.UserConfig.LanguageCode;
            if (!string.IsNullOrEmpty(savedLanguage))
            {
                InitializeLanguage(savedLanguage);
            }
            else
            {
                // With nothing saved, the OS culture is taken. Its full name, for example "zh-CN",
                // names no Strings file, so the nearest shipped parent ("zh-Hans") is used, and
                // English when there is none.
                var systemLanguage = GetShippedLanguage(CultureInfo.CurrentUICulture);
                InitializeLanguage(systemLanguage);
            }
        }

        private static string GetShippedLanguage(CultureInfo culture)
        {
            // Walks up the parent chain until the invariant culture, whose Name is empty. For
            // example, "zh-TW" reaches "zh-Hant" and returns it, while "fr-FR" goes to "fr", then
            // to invariant, and gives English. "ja" is also accepted.
            for (; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                if (culture.Name is English or SimplifiedChinese or TraditionalChinese or "ja")
                    return culture.Name;
            }
            return English;
        }

        private void InitializeLanguage(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode)) return;

            // Assigns the field directly, bypassing the setter, so no event fires during
            // construction. The Default* properties affect threads created later, and the
            // Thread.CurrentThread properties affect this thread.
            _currentLanguage = languageCode;
            _userService.UserConfig.LanguageCode = languageCode;
            var culture = new CultureInfo(languageCode);
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            RefreshResources();
        }

        public void ChangeLanguage(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode) || languageCode == CurrentLanguage)
                return;

            // The setter runs first, so LanguageChanged handlers run before the cultures and the
            // string dictionary are switched.
            CurrentLanguage = languageCode;
            var cultureInfo = new CultureInfo(languageCode);
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            _userService.LooseSaveUserConfig(); // 保存配置
            // Runs before the messages, so TryFindResource reads their texts from the new
            // language's dictionary. The English literals are used only when a key is missing.
            RefreshResources();

            // 显示消息
            Hi.Common.Messages.MessageKit.AddMessage(
                string.Format(Application.Current.TryFindResource("Message_LanguageChanged") as string ?? "Language changed to: {0}", 
                    GetLanguageName(languageCode)));
            Hi.Common.Messages.MessageKit.AddMessage(
                Application.Current.TryFindResource("Message_RestartRequired") as string ?? "Please restart the program to have the best experience.");
        }

        private string GetLanguageName(string languageCode)
        {
            return languageCode switch
            {
                English => "English",
                SimplifiedChinese => "简体中文",
                TraditionalChinese => "繁體中文",
                _ => languageCode
            };
        }

        private void RefreshResources()
        {
            // Every merged dictionary whose Source contains "/Resources/Localization/" is removed.
            // They are gathered into a separate list first because removing from a collection
            // while enumerating it invalidates the enumerator.
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var languageDictionariesToRemove = new List<ResourceDictionary>();

            // 找出当前的语言资源字典
            foreach (var dict in dictionaries)
            {
                if (dict.Source != null && 
                    dict.Source.OriginalString.Contains("/Resources/Localization/"))
                {
                    languageDictionariesToRemove.Add(dict);
                }
            }

            // 移除旧的语言资源
            foreach (var dict in languageDictionariesToRemove)
            {
                dictionaries.Remove(dict);
            }

            // 添加新的语言资源
            var newLanguageDict = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Resources/Localization/Strings.{CurrentLanguage}.xaml", UriKind.Absolute)
            };
            // Added last, so its keys take precedence over earlier merged dictionaries. Setting
            // Source loads the file at once, so a code with no matching Strings file cannot load
            // here.
            dictionaries.Add(newLanguageDict);
        }
    }
}
