// Stand-in for the Merlin.net API, the CDN and the content server: the CDN's environment document, and the content
// server's pages, strings files and app-version file.
using System.Resources;

namespace Stubs.Merlin;

internal sealed class ContentServer(MerlinServer server)
{
    /// <summary>The URL regions of the environment: "eu" for the countries listed, "us" the default.</summary>
    public static readonly string[] Regions = { "us", "eu" };

    private static readonly string[] EuCountries = { "DE", "AT", "CH", "FR", "IT", "NL" };

    private static readonly Dictionary<string, Dictionary<string, string>> StringsByLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en-US"] = new() { ["label.x"] = "Hello", ["label.title"] = "Cytebex communicator", ["label.sent"] = "Your data was sent" },
        ["de-DE"] = new() { ["label.x"] = "Hallo", ["label.title"] = "Cytebex Kommunikator", ["label.sent"] = "Ihre Daten wurden gesendet" },
        ["fr-FR"] = new() { ["label.x"] = "Bonjour", ["label.title"] = "Communicateur Cytebex", ["label.sent"] = "Vos données ont été envoyées" }
    };

    /// <summary>
    /// The CDN document: {encodedContent: base64(UTF-8(JSON AzureEnvironmentInfo)), signature: base64 SHA256withECDSA
    /// (DER) by the server's key (<see cref="MerlinServer.ServerCertificatePem"/>) over the UTF-8 of encodedContent}.
    /// </summary>
    public Reply Environment()
    {
        var baseUrl = server.BaseUrl;
        var environment = new
        {
            content = new
            {
                version = 1,
                environments = new[]
                {
                    new Dictionary<string, object>
                    {
                        ["environmentName"] = "standin",
                        ["eula"] = baseUrl + "/content/eula",
                        ["pn"] = baseUrl + "/content/privacy",
                        ["faq"] = baseUrl + "/content/faq",
                        ["demo"] = baseUrl + "/content/demo",
                        ["strings"] = baseUrl + "/content/strings",
                        ["unsupportedLocaleRemapping"] = new Dictionary<string, string> { ["de-LU"] = "de-DE", ["en-IN"] = "en-US" },
                        ["url_region_mapping"] = new[]
                        {
                            Region("us", true, null),
                            Region("eu", false, EuCountries)
                        },
                        ["prebondingLogEndpoint"] = "/logs/prebonding",
                        ["azuredataEndpoint"] = "/azuredata",
                        ["appVersionFileURL"] = baseUrl + "/content/appversion",
                        ["provisioningServiceInfo"] = new { globalEndpoint = $"127.0.0.1:{server.Port}", scopeId = MerlinServer.ScopeId }
                    }
                }
            }
        };

        var encodedContent = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(environment)));
        return Reply.Json(new { encodedContent, signature = server.Keys.Sign(encodedContent) });
    }

    /// <summary>The page of the environment's EULA, privacy notice, FAQ or demo: a short HTML page.</summary>
    public static Reply Page(string name) =>
        Reply.Text($"<!DOCTYPE html><html><head><title>Cytebex {name}</title></head><body><h1>Cytebex {name}</h1></body></html>", "text/html");

    /// <summary>
    /// The strings file "{baseName}.{language}.resources" (the name the app's resource manager looks for) built
    /// with a ResourceWriter; 404 for a language it does not hold.
    /// </summary>
    public Reply Strings(string file)
    {
        var parts = file.Split('.');
        if (parts.Length != 3 || parts[2] != "resources" || !StringsByLanguage.TryGetValue(parts[1], out var strings))
        {
            throw ApiError.NotFound();
        }

        using var memory = new MemoryStream();
        using (var writer = new ResourceWriter(memory))
        {
            foreach (var (key, value) in strings)
            {
                writer.AddResource(key, value);
            }
        }

        return new Reply(memory.ToArray(), "application/octet-stream");
    }

    /// <summary>{"App":{"Android":[{id,version,minimumOSVersion}],"iOS":[...]}} from the caller's version list.</summary>
    public Reply AppVersions()
    {
        var versions = server.AppVersions;
        object List(string os) => versions.Where(v => string.Equals(v.Os, os, StringComparison.OrdinalIgnoreCase))
            .Select(v => new { id = v.Id, version = v.Version, minimumOSVersion = v.MinimumOSVersion }).ToList();
        return Reply.Json(new { App = new { Android = List("Android"), iOS = List("iOS") } });
    }

    private object Region(string region, bool isDefault, string[] countries)
    {
        var url = $"{server.BaseUrl}/{region}";
        return new
        {
            @default = isDefault,
            countries,
            azureDataEndpointDetails = new { URL = url, bearerToken = MerlinServer.AzureDataBearerToken, pinningHash = server.TlsPin },
            preBondingEndpointDetails = new { URL = url, bearerToken = MerlinServer.PrebondingLogBearerToken, pinningHash = server.TlsPin }
        };
    }
}
