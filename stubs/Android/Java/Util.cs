// Stand-in for Java.Util.Locale (Android): the phone's default locale, at first this machine's culture
// ("en_US" when it has none); the phone may set another, as the user does in the phone's settings.
using System.Globalization;

namespace Java.Util
{
    public class Locale
    {
        private readonly string name;

        public Locale(string language, string country)
        {
            name = string.IsNullOrEmpty(country) ? language : $"{language}_{country}";
        }

        public static Locale Default { get; set; } = FromCulture(CultureInfo.CurrentCulture);

        public override string ToString() => name;

        private static Locale FromCulture(CultureInfo culture)
        {
            if (string.IsNullOrEmpty(culture.Name))
            {
                return new Locale("en", "US");
            }

            var parts = culture.Name.Split('-');
            return new Locale(parts[0], parts.Length > 1 ? parts[^1] : null);
        }
    }
}
