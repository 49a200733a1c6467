using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace inReach.Common.Localize
{
    public class Api
    {
        /// <summary>
        /// The languages the desktop apps offer (the site's terms cultures); otherwise the site's help languages.
        /// </summary>
        public static List<Language> GetSupportedLanguages(bool desktop)
        {
            var cultureCodes = desktop ? LanguageConstants.SITE_TERMS_LANGUAGES : LanguageConstants.SITE_HELP_LANGUAGES;
            var currentCulture = CultureInfo.CurrentUICulture.Name;
            return cultureCodes.Select(c => new Language
            {
                CultureCode = c,
                Name = c == LanguageConstants.US_ENGLISH_CULTURE ? LanguageConstants.US_ENGLISH_LANGUAGE_NAME : CultureInfo.CreateSpecificCulture(c).NativeName,
                Current = c == currentCulture
            }).ToList();
        }
    }
}
