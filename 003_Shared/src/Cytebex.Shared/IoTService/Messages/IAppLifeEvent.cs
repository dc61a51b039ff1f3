/*
 * Contracts for app life event messages, each carrying a type plus user and device identifiers.
 */
namespace Cytebex.Shared.IoTService.Messages;
public interface IAppLifeEventType
{
    string Type { get; }
}

public interface IAppLifeEvent : IAppLifeEventType
{
    string PatientAppALEId { get; set; }
    long AppTime { get; set; }
    string AzureId { get; set; }
    long UserRecordId { get; set; }
}
