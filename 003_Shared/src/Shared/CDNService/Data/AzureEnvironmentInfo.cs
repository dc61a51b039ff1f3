/*
 * Newtonsoft.Json models for the CDN environment configuration. AzureEnvironmentInfo wraps a
 * Content holding a version and a list of Environment entries. Each entry carries content URLs,
 * locale remapping, region mappings, endpoint paths and provisioning info. The JsonProperty names
 * fix the wire keys, so renaming a C# property leaves the JSON unchanged, while changing a
 * PropertyName breaks parsing. CDNService.SetAzureEnvironment consumes one Environment and appends
 * its endpoint paths to the base URLs of the chosen UrlRegionMapping.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Cytebex.Shared.CDNService.Data
{
    /// <summary>
    /// Holds all azure environment data.
    /// </summary>
    public class AzureEnvironmentInfo
    {
        [JsonProperty(PropertyName = "content")]
        public Content Content { get; set; }
    }

    /// <summary>
    /// Holds all content related data.
    /// </summary>
    public class Content
    {
        [JsonProperty(PropertyName = "environments")]
        public List<Environment> Environments { get; set; }

        [JsonProperty(PropertyName = "version")]
        public int Version { get; set; }
    }

    /// <summary>
    /// A class to hold an individual environment object (for dev, qa, prod, etc.).
    /// </summary>
    public class Environment
    {
        [JsonProperty(PropertyName = "environmentName")]
        public string EnvironmentName { get; set; }

        [JsonProperty(PropertyName = "eula")]
        public string Eula { get; set; }

        /// <summary>
        /// The wire key "pn" maps to Privacy.
        /// </summary>
        [JsonProperty(PropertyName = "pn")]
        public string Privacy { get; set; }

        [JsonProperty(PropertyName = "faq")]
        public string Faq { get; set; }

        [JsonProperty(PropertyName = "demo")]
        public string Demo { get; set; }

        [JsonProperty(PropertyName = "strings")]
        public string Strings { get; set; }

        [JsonProperty(PropertyName = "unsupportedLocaleRemapping")]
        public Dictionary<string, string> UnsupportedLocaleRemapping { get; set; }


        /// <summary>
        /// The only snake_case key here; region selection in CDNService iterates this list, so it
        /// must be non-null.
        /// </summary>
        [JsonProperty(PropertyName = "url_region_mapping")]
        public List<UrlRegionMapping> UrlRegionMapping { get; set; }

        /// <summary>
        /// A path appended directly to the chosen region's pre-bonding base URL.
        /// </summary>
        [JsonProperty(PropertyName = "prebondingLogEndpoint")]
        public string PrebondingLogEndpoint { get; set; }

        /// <summary>
        /// A path appended directly to the chosen region's Azure data base URL to form
        /// AzureRegistrationUrl.
        /// </summary>
        [JsonProperty(PropertyName = "azuredataEndpoint")]
        public string AzuredataEndpoint { get; set; }

        [JsonProperty(PropertyName = "appVersionFileURL")]
        public string AppVersionFileURL { get; set; }

        [JsonProperty(PropertyName = "provisioningServiceInfo")]
        public ProvisioningServiceInfo ProvisioningServiceInfo { get; set; }
    }

    /// <summary>
    /// One region's endpoints; a mapping with Default true serves as the fallback, and its
    /// Countries may be null.
    /// </summary>
    public class UrlRegionMapping
    {
        [JsonProperty(PropertyName = "default")]
        public bool Default { get; set; }

        [JsonProperty(PropertyName = "azureDataEndpointDetails")]
        public EndpointDetails AzureDataEndpointDetails { get; set; }

        [JsonProperty(PropertyName = "preBondingEndpointDetails")]
        public EndpointDetails PreBondingEndpointDetails { get; set; }

        /// <summary>
        /// Compared, ignoring case, with the country taken from the phone locale.
        /// </summary>
        [JsonProperty(PropertyName = "countries")]
        public List<string> Countries { get; set; }
    }

    public class EndpointDetails
    {
        [JsonProperty(PropertyName = "URL")]
        public string URL { get; set; }

        /// <summary>
        /// CDNService does not read this; bearer tokens come from SetBearerTokens instead.
        /// </summary>
        [JsonProperty(PropertyName = "bearerToken")]
        public string BearerToken { get; set; }

        /// <summary>
        /// Paired with the composed endpoint URL when a certificate is pinned.
        /// </summary>
        [JsonProperty(PropertyName = "pinningHash")]
        public string PinningHash { get; set; }
    }

    public class ProvisioningServiceInfo
    {
        [JsonProperty(PropertyName = "globalEndpoint")]
        public string GlobalEndpoint { get; set; }

        [JsonProperty(PropertyName = "scopeId")]
        public string ScopeId { get; set; }
    }
}
