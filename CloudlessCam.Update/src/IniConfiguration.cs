/*
 * Gives lazy, single-instance access to settings in Configuration.ini in the updater's working
 * directory. The file is parsed once, when the instance is first created; later edits to the file
 * are not seen. A missing file gives empty data, so every lookup returns null. Language prefers
 * the configured UI value and otherwise falls back to the current culture's two-letter language
 * code.
 */
using System.Globalization;
using System.IO;

using IniParser;
using IniParser.Model;

namespace CloudlessCam.Update
{
    public class IniConfiguration
    {
        protected static IniConfiguration instance;
        protected IniData data;
        protected FileIniDataParser parser;
        /// <summary>
        /// This field initializer runs before the constructor body, so the path is already set when
        /// the existence check below uses it.
        /// </summary>
        protected string configurationFilePath = Path.Combine(UpdateHelper.WorkingDirectoryPath, "Configuration.ini");

        protected IniConfiguration()
        {
            this.parser = new IniParser.FileIniDataParser();
            if (File.Exists(this.configurationFilePath))
            {
                this.data = this.parser.ReadFile(this.configurationFilePath);
            }
            else
            {
                this.data = new IniData();
            }
        }

        public static IniConfiguration Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new IniConfiguration();
                }
                return instance;
            }
        }

        protected string GetKey(string section, string key)
        {
            var value = string.Empty;
            // The lookup uses the parser's dotted "Section.Key" form, so GetKey("UI", "Language")
            // looks up "UI.Language".
            if (this.data.TryGetKey(section + "." + key, out value))
            {
                return value;
            }
            else
            {
                // Callers get null, not an empty string, when the key is absent.
                return null;
            }
        }

        public string Language
        {
            get
            {
                var cultureLanguage = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
                var configuredLanguage = this.GetKey("UI", "Language");
                // A blank or whitespace-only value counts as unset. For example, "Language=de"
                // returns "de", while "Language=" returns the culture's code, such as "en".
                if (!string.IsNullOrWhiteSpace(configuredLanguage))
                {
                    return configuredLanguage;
                }
                else {
                    return cultureLanguage;
                }
            }
        }
    }
}
