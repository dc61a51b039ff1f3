/*
 * Has no JsonProperty attributes, so the property names are the JSON keys. Renaming a property
 * drops its saved value on the next load.
 */
using System;

namespace Cytebex.Shared.Data;

public class SharedData : ISharedData
{
    public string PatientAppId { get; set; }

    public long UserRecordId { get; set; }
    
    public bool IsPaired { get; set; }

    public bool SetupComplete { get; set; }

    public DateTimeOffset PairingTimestamp { get; set; }

    public DateTimeOffset LastSuccessfulInAppUpdateAlertDisplayed { get; set; }
}
