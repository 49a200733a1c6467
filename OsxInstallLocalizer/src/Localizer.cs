using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using inReach.Common.Localize;
using inReach.Sync.Resources;
namespace OsxInstallLocalizer
{
    public class Localizer
    {
        /// <summary>
        /// Relative paths resolve against the working directory, so the tool must run from its
        /// build output folder four levels below the solution.
        /// </summary>
        private const string DEST_RESOURCE_PATH = "../../../../SyncDesk.Mac.Nib/Installer/resources";

        private const string SOURCE_LICENSE_FILE_PREFIX = "../../../../inReach.Sync.Resources/Installer/license.";
        private const string DEFAULT_SOURCE_LICENSE_PATH = "../../../../inReach.Sync.Resources/Installer/license.en-US.rtf";
        public static void Run()
        {
            // Get all supported languages and the fallback langauges.
            var allCultures = GetLanguagesAndFallbacks();

            // Generate the reources of each
            foreach (var culture in allCultures)
                CreateResources(culture);
        }

        #region Get Languages

        private static List<Language> GetLanguagesAndFallbacks()
        {
            // Mac supports more than .NET (Swahili zh-Hans, zh-Hant)... but this will work until we figure out those cases.
            var applicableDesktopCultures = inReach.Common.Localize.Api.GetSupportedLanguages(true);
            var baseCultureCodes = new HashSet<string>();
            var goodCulturesList = new List<Language>();

            // First get a list of base culture names (e.g. he, ru-RU => ru)
            foreach (var culture in applicableDesktopCultures)
            {
                // "ru-RU" gives "ru"; a code with no dash is returned unchanged.
                var fallbackCulture = GetFallbackCultureCode(culture);
                if (!baseCultureCodes.Contains(fallbackCulture))
                    baseCultureCodes.Add(fallbackCulture);
            }

            goodCulturesList.AddRange(baseCultureCodes.Select(f => new Language() { CultureCode = f }));
            // Base codes come first, so a language that is both base and supported (e.g. "he")
            // gets its folder written twice with the same content.
            goodCulturesList.AddRange(applicableDesktopCultures);
            return goodCulturesList;
        }

        private static string GetFallbackCultureCode(Language l)
        {
            if (!l.CultureCode.Contains("-"))
                return l.CultureCode;

            // Only the text before the first dash is kept, so "zh-Hans-CN" gives "zh".
            int i = l.CultureCode.IndexOf("-");
            return l.CultureCode.Substring(0, i);
        }

        #endregion

        #region Create Resource Files
        private static void CreateResources(Language l)
        {
            //- Make the folder for stuff if it doesn't exist
            var destPath = CreateAndGetResourceFolder(l);
            CreateResourceBasedFiles(l, destPath);
            CopyLicenseFile(l, destPath);
        }

        private static string CreateAndGetResourceFolder(Language l)
        {
            if (!Directory.Exists(DEST_RESOURCE_PATH))
                Directory.CreateDirectory(DEST_RESOURCE_PATH);
            // Folder names use underscores, e.g. "pt-BR" becomes "pt_BR.lproj".
            var destPath = Path.Combine(DEST_RESOURCE_PATH, GetLangageFolderName(l));

            if (!Directory.Exists(destPath))
                Directory.CreateDirectory(destPath);

            return destPath;
        }

        private static void CopyLicenseFile(Language l, string destPath)
        {
            var sourcePath = GetLicenseSourcePath(l);
            var destFile = Path.Combine(destPath, "license.rtf");

            // Overwrites any license left from an earlier run.
            File.Copy(sourcePath, destFile, true);
        }

        private static void CreateResourceBasedFiles(Language l, string destPath)
        {
            // Welcome file contains a single string of welcome.txt localized.
            RESOURCES_SYNCAPP.Culture = System.Globalization.CultureInfo.CreateSpecificCulture(l.CultureCode);
            var destFile = Path.Combine(destPath, "welcome.txt");
            var welcomeText = RESOURCES_SYNCAPP.SYNCAPP_INSTALLER_WELCOME;
            File.WriteAllText(destFile, welcomeText);

            // Localized strings file. Mac file appear to ignore localized values, but we'll set them up just in case.
            destFile = Path.Combine(destPath, "Localizable.strings");
            var titleText = RESOURCES_SYNCAPP.SYNCAPP_INSTALLER_TITLE;
            // A title containing a double quote would break this strings line, since the value is
            // not escaped.
            File.WriteAllText(destFile, $"\"SYNCAPP_INSTALLER_TITLE\" = \"{titleText}\";");
        }

        private static string GetLicenseSourcePath(Language l)
        {
            // First try the specific culture name (e.g. ru-RU.rtf)
            var sourcePath = SOURCE_LICENSE_FILE_PREFIX + l.CultureCode + ".rtf";
            // Lookup order is exact code, then base code, then en-US; the en-US file must exist or
            // the copy throws.
            if (!File.Exists(sourcePath))
                sourcePath = SOURCE_LICENSE_FILE_PREFIX + GetFallbackCultureCode(l) + ".rtf";

            // If that fails, use EN-US
            if (!File.Exists(sourcePath))
                sourcePath = DEFAULT_SOURCE_LICENSE_PATH;

            return sourcePath;
        }
        #endregion

        #region Helper

        private static string GetLangageFolderName(Language l)
        {
            return l.CultureCode.Replace("-", "_") + ".lproj";
        }
        #endregion
    }
}
