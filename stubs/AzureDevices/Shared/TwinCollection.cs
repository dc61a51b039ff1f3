// Stand-in for the Azure IoT SDK's shared types (Microsoft.Azure.Devices.Shared) over an in-memory IoT hub and DPS:
// a set of twin properties, kept as JSON like the SDK's.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared;

/// <summary>Twin properties (desired or reported) as a JSON object; "$version" is part of it as in the SDK.</summary>
public class TwinCollection
{
    /// <summary>Parses <paramref name="twinJson"/>; bad JSON throws (JsonReaderException).</summary>
    public TwinCollection(string twinJson)
        : this(JObject.Parse(twinJson))
    {
    }

    internal TwinCollection(JObject json)
    {
        this.Json = json;
    }

    internal JObject Json { get; }

    public string ToJson(Formatting formatting = Formatting.None) => this.Json.ToString(formatting);
}
