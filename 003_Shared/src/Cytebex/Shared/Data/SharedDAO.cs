/*
 * Exposes SharedData fields through the DAO as pass-through properties over the cached object
 * stored under "SharedData". Setters change only memory, so Save must be called to persist. None
 * of these accessors lock.
 */
using System;

namespace Cytebex.Shared.Data;

public class SharedDAO : Properties<SharedData>, ISharedDAO
{
    public override string Key => "SharedData";

    public string PatientAppId
    {
        get => NewObject.PatientAppId;

        set => NewObject.PatientAppId = value;
    }

    public long UserRecordId
    {
        get => NewObject.UserRecordId;

        set => NewObject.UserRecordId = value;
    }
    
    public bool IsPaired
    {
        get => NewObject.IsPaired;

        set => NewObject.IsPaired = value;
    }

    public bool SetupComplete
    {
        get => NewObject.SetupComplete;

        set => NewObject.SetupComplete = value;
    }

    public DateTimeOffset PairingTimestamp
    {
        get => NewObject.PairingTimestamp;

        set => NewObject.PairingTimestamp = value;
    }

    /// <summary>
    /// Reads and writes SharedData.LastSuccessfulInAppUpdateAlertDisplayed under a different name;
    /// both names refer to the same stored value.
    /// </summary>
    public  DateTimeOffset LastSuccessfulAppVersionChecked
    {
        get => NewObject.LastSuccessfulInAppUpdateAlertDisplayed;

        set => NewObject.LastSuccessfulInAppUpdateAlertDisplayed = value;
    }
}
