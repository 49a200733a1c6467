using System;

namespace inReach.Sync.Resources
{
    public class Localizer
    {
        /// <summary>
        /// Takes a whole-number percent, so 34 becomes 0.34 and "P0" shows it as 34 % in the chosen
        /// culture.
        /// </summary>
        public static string GetPercent(float percent, int precision = 0)
        {
            // Convert data value to what percent expects ie 34% as 0.34
            float value = percent / 100.0f;
            var culture = GetCurrentCulture();
            var percentFormat = "P" + precision.ToString();
            // CurrentCulture is never null in practice, so this branch only guards the contract of
            // GetCurrentCulture.
            if (culture == null)
                return value.ToString(percentFormat);
            return value.ToString(percentFormat, culture);
        }
        /// <summary>
        /// Format localized string (ie string resource) with params (ie strings)
        /// </summary>
        /// <param name="format">localized format string</param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string Format(string format, params object[] args)
        {
            // The number, date and separator style of the text follows the culture chosen for the
            // resources, not only the thread's.
            var culture = GetCurrentCulture();
            // Failsafe
            if (culture == null)
                return String.Format(format, args);
            return String.Format(culture, format, args);
        }

        public static System.Globalization.CultureInfo GetCurrentCulture()
        {
            // An explicit resource culture wins so formatted values match the language of the
            // looked-up texts.
            if (RESOURCES_SYNCAPP.Culture != null)
                return RESOURCES_SYNCAPP.Culture;
            if (System.Globalization.CultureInfo.CurrentCulture != null)
                return System.Globalization.CultureInfo.CurrentCulture;
            return null;
        }
    }
}
