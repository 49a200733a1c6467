/*
 * Reads version and descriptive text from assembly metadata. AssemblyVersion uses the entry
 * assembly, while the attribute properties read the assembly that holds this class, so the two can
 * describe different assemblies.
 */
using System;
using System.Reflection;

namespace inReach.Sync.Utils
{
    public static class VersionInfo
    {
        public static Version AssemblyVersion
        {
            get
            {
                return Assembly.GetEntryAssembly().GetName().Version;
            }
        }

        public static string AssemblyDescription
        {
            get
            {
                string description = AssemblyProduct;
                // Only the first description attribute is used. With product "App" and description
                // "Beta" the result is "App Beta". With no description it is just "App", and with
                // no product it is " Beta", starting with a space.
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attributes.Length > 0)
                    description += " " + ((AssemblyDescriptionAttribute)attributes[0]).Description;

                return description;
            }
        }

        public static string AssemblyDescriptionStrict
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                // Unlike AssemblyDescription, this and the properties below return an empty string
                // when the attribute is missing and add no product name.
                if (attributes.Length == 0)
                    return "";

                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public static string AssemblyProduct
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                    return "";

                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static string AssemblyInformationalVersion
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                if (attributes.Length == 0)
                    return "";

                return ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion;
            }
        }
    }
}
