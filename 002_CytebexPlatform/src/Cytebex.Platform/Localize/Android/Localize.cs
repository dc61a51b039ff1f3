using System.Globalization;
using Cytebex.Core.Logging;

namespace Cytebex.Platform.Localize
{
    /// <summary>
    /// Android implementation for Localization Interface
    /// </summary>
    public class Localize : ILocalize
    {
        private static System.Lazy<ILocalize> instance = new System.Lazy<ILocalize>(() =>
        {
            return new Localize();
        }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

        public static ILocalize SharedInstance => instance.Value;

        /// <summary>
        /// Sets the locale based on the culture
        /// </summary>
        /// <param name="ci"></param>
        public void SetLocale( CultureInfo ci)
        {
            // Only the calling thread's cultures change. Other threads keep their own.
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;

            Log.Debug(LogEnum.I0093, args: new object[]{ci.Name});
            return;
        }

        public string PlatformLocale
        {
            // Concatenation uses Locale's string form, which has underscores, such as "en_US".
            get { return Java.Util.Locale.Default + ""; }
        }

        /// <summary>
        /// Gets the current Culture info.
        /// </summary>
        /// <returns> current culture</returns>
        public CultureInfo GetCurrentCultureInfo()
        {
            var netLanguage = "en"; // default to english
            var androidLocale = Java.Util.Locale.Default;
            // Android writes locales with underscores ("en_US"), while CultureInfo expects dashes
            // ("en-US").
            netLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-"));

            CultureInfo ci = null;
            try
            {
                // There are three attempts: the full tag, then the language part alone, then "en".
                // For example, an unknown "xx-YY" tries "xx" and, failing that, ends at "en".
                ci = new CultureInfo(netLanguage);
            }
            catch (CultureNotFoundException e1)
            {
                //If Dotnet does not have the locale then try to get the fallback Dotnet language from the Platform and use that, i.e. if Android does not 
                //recognize the Android locale then get the fallback Android language and check if Dotnet recognizes it
                try
                {
                    // Only CultureNotFoundException is caught here, so an ArgumentException from
                    // PlatformCulture on an empty tag propagates.
                    var fallbackLanguage = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));

                    Log.Info(LogEnum.I0094, args: new object[]{netLanguage, fallbackLanguage, e1.Message});

                    ci = new CultureInfo(fallbackLanguage);

                }
                catch (CultureNotFoundException e2)
                {

                    Log.Info(LogEnum.I0095, args: new object[]{netLanguage, e2.Message});

                    //Everything else failed so use English
                    ci = new CultureInfo("en");
                }
            }

            return ci;
        }

        /// <summary>
        /// Processes Android specific languages that Dot Net does not recognize
        /// This is needed to handle weird languages like Malavar in Brunei, i.e. ms-BN
        /// </summary>
        /// <param name="androidLanguage"> Language to Process</param>
        /// <returns> the new language to support Dot Net</returns>
        private string AndroidToDotnetLanguage(string androidLanguage)
        {
            Log.Debug(LogEnum.A0084, args: new object[]{androidLanguage});

            var netLanguage = androidLanguage;

            //xCult ignores the country code in all but a few language dialects, so we do the same (see XCAMPLUSIPAD-2261)
            //The languages that do matter need to be explicitly defined here
            switch (androidLanguage)
            {
                case "ms-BN":   //Brunei 
                case "ms-MY":   //Malaysia
                case "ms-SG":   //Singapore 
                    netLanguage = "ms";
                    break;
                //DotNet accepts both in-ID and id-ID after changing the default enCultureInfo to "en" in InitLanguages()
                case "in-ID":   //Indonesian
                    // "in" is Java's legacy code for Indonesian.
                    netLanguage = "id-ID";
                    break;
                case "gsw-CH": //Swiss German to Swiss High German
                    netLanguage = "de-CH";    
                    break;
            }

            Log.Debug(LogEnum.I0097, args: new object[]{netLanguage});
            return netLanguage;
        }

        /// <summary>
        /// Gets the fallback Dot Net language from the platform if the Android language could not be found
        /// </summary>
        /// <param name="platCulture"> Platform Culture to parse </param>
        /// <returns> Dot Net specific language to use </returns>
        private string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            Log.Debug(LogEnum.I0098, args: new object[]{platCulture.LanguageCode});

            var netLanguage = platCulture.LanguageCode; // use the first part of the identifier (two letters)
            // This catches Swiss German tags other than "gsw-CH", such as "gsw-LI", which the
            // earlier switch leaves as they are.
            if (platCulture.LanguageCode == "gsw")
            {
                netLanguage = "de-CH";
            }

            Log.Debug(LogEnum.I0099, args: new object[]{netLanguage});
            return netLanguage;
        }
    }
}
