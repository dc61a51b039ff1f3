using Cytebex.Core.Logging;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// One consent entry, serialized as an object, for example {"type":"eula"}.
    /// </summary>
    public class ConsentType
    {
        /// <summary>
        /// Holds one of the consent names listed on LegalAndPrivacy.
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Sent after user has accepted the most current versions of the legal agreeements once the app is successfully paired to the IMD. This information about what documents the user has consented to will be used by Business Intelligence and potentially
    /// included in real-time telemetry in the future if the need arises. Kevlar will not use this ALE to verify that the user has given consent
    ///
    /// Consent options are 'terms', 'eula', 'soeula', 'imeula', 'privacypolicy', 'customercare', and 'gdpr'
    ///
    /// The EULA terms from the system control will be sent for each instance of consent.
    ///
    /// App Event Name
    /// Data Name
    /// CytebexDM.eventName
    /// "nativeAppLand"
    /// Canonical ALE
    /// view
    /// CytebexDM.linkName
    /// nativeAppLand:LegalPrivacyAgreement:startup
    /// CytebexDM.event.value
    /// nativeAppLand:ALE:legalprivacyagreement
    /// Canonical ALE
    /// view
    /// CytebexDM.locale
    /// jurisdiction + ':' + language
    /// string = JPN:jp
    /// </summary>
    public class LegalAndPrivacy : AppLifeEvent
    {
        /// <summary>
        /// Logs before ConsentProvided or Locale is set.
        /// </summary>
        public LegalAndPrivacy()
        {
            Log.Verify(LogEnum.C0771, args: new object[] { Type, AppTime });
        }

        /// <summary>
        /// Wire value of "type". Renaming it changes the message kind.
        /// </summary>
        public override string Type => "legalAndPrivacy";

        /// <summary>
        /// One entry per accepted document. A null list is written as null rather than [].
        /// </summary>
        [JsonProperty(PropertyName = "consentProvided")]
        public List<ConsentType> ConsentProvided { get; set; }

        /// <summary>
        /// The current locale of the application.
        /// </summary>
        [JsonProperty(PropertyName = "locale")]
        public string Locale { get; set; }
    }
}
