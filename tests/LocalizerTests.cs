/*
 * Runs the installer localizer with the working directory set to the test output folder. It then
 * checks that welcome, strings and license files exist in a .lproj folder for each supported
 * language. The working directory and the resource culture are process-wide, so both are restored
 * in finally.
 */
using System;
using System.IO;
using inReach.Common.Localize;
using inReach.Sync.Resources;
using Xunit;

namespace SyncDesk.Tests
{
    public class LocalizerTests
    {
        [Fact]
        public void InstallerLocalizerWritesAFolderPerLanguage()
        {
            // The tool's paths are relative to a build output folder; the tests' own is as deep.
            var saved = Environment.CurrentDirectory;
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                OsxInstallLocalizer.Localizer.Run();

                var resources = Path.GetFullPath("../../../../SyncDesk.Mac.Nib/Installer/resources");
                foreach (var language in Api.GetSupportedLanguages(true))
                    foreach (var file in new[] { "welcome.txt", "Localizable.strings", "license.rtf" })
                        Assert.True(File.Exists(Path.Combine(resources, language.CultureCode.Replace("-", "_") + ".lproj", file)), language.CultureCode + " " + file);
                Assert.True(Directory.Exists(Path.Combine(resources, "en.lproj")));
                Assert.Contains("inReach Sync Setup", File.ReadAllText(Path.Combine(resources, "pt_BR.lproj", "Localizable.strings")));
            }
            finally
            {
                Environment.CurrentDirectory = saved;
                RESOURCES_SYNCAPP.Culture = null;
            }
        }
    }
}
