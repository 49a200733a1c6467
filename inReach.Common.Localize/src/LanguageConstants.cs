using System.Collections.Generic;

namespace inReach.Common.Localize
{
    public class LanguageConstants
    {
        public const string US_ENGLISH_CULTURE = "en-US";
        public const string US_ENGLISH_LANGUAGE_NAME = "\u202DEnglish (U.S.)"; //contains unicode LRO lead-in char to aid display of parentheses direction
        public const string CHINA_CULTURE = "zh-CN";

        /// <summary>
        /// Keys here are lowercase while the consent map below uses "CN"; both dictionaries use the
        /// default case-sensitive comparer, so callers must match each map's casing.
        /// </summary>
        public static Dictionary<string, string> COUNTRY_CODES_WITH_SPECIFIC_CONSENT_CULTURE_CODES = new Dictionary<string, string> { { "cn", CHINA_CULTURE } };
        /// <summary>
        /// Maps an uppercase country code to the consent identifiers shown only for that country.
        /// </summary>
        public static Dictionary<string, List<string>> CONSENTS_WITH_SPECIFIC_COUNTRY_CODES = new Dictionary<string, List<string>>
        {
            {
                "CN",new List<string>{ "INREACH_EXPLORE_CHINA_PRIVACY" }
            }
        };

        //From MyDevice Proxy..Make sure to maintain the list for necessary help translations!!
        public static HashSet<string> SITE_HELP_LANGUAGES = new HashSet<string> { "en-US", "da-DK", "de-DE", "es-XM", "fi-FI", "fr-FR", "hr-HR", "it-IT", "nb-NO", "nl-NL", "pl-PL", "pt-BR", "sl-SI", "sv-SE" };
        /// <summary>
        /// This set differs from the help set: it has "es-MX", "zh-CN" and several regional English
        /// variants, but lacks "es-XM", "hr-HR" and "sl-SI".
        /// </summary>
        public static HashSet<string> SITE_TERMS_LANGUAGES = new HashSet<string> { US_ENGLISH_CULTURE, "es-AR", "en-AU", "fr-BE", "nl-BE", "pt-BR", "en-CA", "es-CL", "da-DK", "de-DE", "es-ES", "fr-FR", "en-IE", "it-IT", "es-MX", "nl-NL", "en-NZ", "nb-NO", "pl-PL", "pt-PT", "en-ZA", "de-AT", "fi-FI", "sv-SE", "en-GB", CHINA_CULTURE };
        public static Dictionary<string, string> SITE_HELP_MAPPINGS = new Dictionary<string, string> {
            //some languages don't have a culture code - map those to the culture with the biggest customer base
            { "es", "es-XM" },    //Spanish -> Spanish (Mexico)
            { "pt", "pt-BR" }     //Portugeuse -> Brazil
        };
    }

    public class Language
    {
        public string CultureCode { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Marks the entry for the active culture in a language list.
        /// </summary>
        public bool Current { get; set; }
    }
}
