namespace Cytebex.Platform.Security
{
    /// <summary>
    /// Where an AES key is kept
    /// </summary>
    public enum KeyStorage
    {
        /// <summary>The platform key store (Android keystore)</summary>
        Platform,
        /// <summary>MAUI SecureStorage</summary>
        Essentials,
        /// <summary>The app's own key store (ISecurityDAO)</summary>
        App,
        /// <summary>A one-time key, returned with the result</summary>
        None,

        Android = Platform,
        Internal = Platform,
        Temporary = None,
        Biometric = Essentials
    }
}
