namespace Cytebex.Shared.IoTService;

/// <summary>
/// Result class after hub upload attempt
/// </summary>
public class IoTHubResult
{
    /// <summary>
    /// Status and description are stored as given, with no null check.
    /// </summary>
    public IoTHubResult(MessageStatus status, string description)
    {
        this.Status = status;
        this.Description = description;
    }

    public MessageStatus Status { get; set; }

    // Status description message
    public string Description { get; set; }
}
