using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Cytebex.Shared.IoTService.Handlers;

/// <summary>
/// Instances reach IIoTService.Initialize as a collection. The payload is a JToken, so it may be
/// any JSON value, not only an object.
/// </summary>
public interface IC2DMessageHandler
{
    /// <summary>
    /// Message type this handler will handle
    /// Since we are only sending one type of event and this
    /// type of event will handle messages of all types, this
    /// will always return 2 -> C2D
    /// </summary>
    string Type { get; }

    /// <summary>
    /// Handles C2D messages sent to Patient App from the Cloud
    /// </summary>
    /// <param name="message">C2D message received as JSON</param>
    Task HandleC2DMessage(JToken message);
}
