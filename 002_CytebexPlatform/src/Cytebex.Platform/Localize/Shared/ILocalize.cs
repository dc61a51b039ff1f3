using System.Globalization;

namespace Cytebex.Platform.Localize
{
    /// <summary>
    /// The app's culture, from the phone's locale
    /// </summary>
    public interface ILocalize
    {
        void SetLocale(CultureInfo ci);

        CultureInfo GetCurrentCultureInfo();
    }
}
