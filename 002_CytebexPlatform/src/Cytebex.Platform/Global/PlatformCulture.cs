/*
 * Turns a platform culture identifier into a dash-separated string plus its language and country
 * parts; the constructor does all parsing and the properties are read-only afterward.
 */
namespace Cytebex.Platform.Localize
{
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            if (string.IsNullOrEmpty(platformCultureString))
            {
                throw new System.ArgumentException("Expected culture identifier", "platformCultureString");
            }

            PlatformString = platformCultureString.Replace("_", "-"); // .NET expects dash, not underscore
            // The index test is "> 0", so a leading dash is not read as a separator. For example,
            // "ms_BN" becomes "ms-BN", with language "ms" and country "BN".
            if (PlatformString.IndexOf("-", System.StringComparison.Ordinal) > 0)
            {
                // Only the first two segments are kept: "zh-Hant-TW" yields language "zh" and
                // country "Hant".
                var c = PlatformString.Split('-');
                LanguageCode = c[0];
                CountryCode = c[1];
            }
            else
            {
                LanguageCode = PlatformString;
                CountryCode = "";
            }
        }

        public string PlatformString { get; private set; }
        public string LanguageCode { get; private set; }
        public string CountryCode { get; private set; }

        public override string ToString()
        {
            return PlatformString;
        }
    }
}
