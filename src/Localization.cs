/*
 * Keeps one process-wide current language, picks it from the UI culture on first use, and looks up
 * strings in the embedded resource set by suffixing each key with _zh or _en. Changing the
 * language through CurrentLanguage or SetLanguage raises LanguageChanged so listeners can refresh.
 */
using System;
using System.Resources;
using System.Globalization;

namespace VeldaRio
{
    /// <summary>
    /// 语言枚举类型
    /// </summary>
    public enum Language
    {
        Chinese,
        English
    }

    /// <summary>
    /// 本地化管理类
    /// </summary>
    public static class Localization
    {
        private static ResourceManager? _resourceManager;
        private static Language _currentLanguage;

        /// <summary>
        /// 静态构造函数，初始化语言设置
        /// </summary>
        static Localization()
        {
            _currentLanguage = Language.English; // 默认英文
            // ResourceManager defers loading until the first lookup, so a missing resource set
            // only shows up inside GetString, which falls back to the key.
            _resourceManager = new ResourceManager("VeldaRio.Resources.Strings", System.Reflection.Assembly.GetExecutingAssembly());
            
            // 根据系统语言自动选择
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh")
            {
                // Any culture whose two-letter code is zh, whatever its region, selects Chinese;
                // every other culture selects English.
                _currentLanguage = Language.Chinese;
            }
            else
            {
                _currentLanguage = Language.English;
            }
        }

        /// <summary>
        /// 当前语言
        /// </summary>
        public static Language CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                // The event fires only on an actual change, with a null sender because the class
                // is static.
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    // 触发语言变更事件
                    LanguageChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// 语言变更事件
        /// </summary>
        public static event EventHandler? LanguageChanged;

        /// <summary>
        /// 获取本地化字符串
        /// </summary>
        /// <param name="key">字符串键</param>
        /// <returns>本地化后的字符串</returns>
        public static string GetString(string key)
        {
            try
            {
                // For key "Title" the lookup name is "Title_zh" or "Title_en"; a missing entry or
                // a failed lookup returns the bare key, so callers always get a non-null string.
                string cultureKey = _currentLanguage == Language.Chinese ? key + "_zh" : key + "_en";
                return _resourceManager?.GetString(cultureKey) ?? key;
            }
            catch
            {
                return key; // 如果资源文件加载失败，返回原键值
            }
        }

        /// <summary>
        /// 设置语言
        /// </summary>
        /// <param name="language">要设置的语言</param>
        public static void SetLanguage(Language language)
        {
            // Goes through the property so the change check and event apply.
            CurrentLanguage = language;
        }

        /// <summary>
        /// 获取当前语言的显示名称
        /// </summary>
        /// <param name="language">语言</param>
        /// <returns>显示名称</returns>
        public static string GetLanguageDisplayName(Language language)
        {
            // The default arm covers integers cast to Language that match no member.
            return language switch
            {
                Language.Chinese => "中文",
                Language.English => "English",
                _ => "Unknown"
            };
        }
    }
}
