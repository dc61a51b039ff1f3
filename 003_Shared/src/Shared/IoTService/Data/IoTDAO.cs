using Cytebex.Core.Repository;
using Cytebex.Shared.Data;

namespace Cytebex.Shared.IoTService.Data;

/// <summary>
///   Data Access Object (DAO) representing persistent IoT data.
/// </summary>
/// <remarks>
///   The IoT data properties of this object are persisted across app sessions.
/// </remarks>
public class IoTDAO : Properties<IoTData>, IIoTDAO
{
    /// <inheritdoc />
    public override string Key => "IoTData";
    /// <summary>
    /// Reads and writes go through NewObject from the Properties base type; Key names the stored
    /// entry.
    /// </summary>
    public string Url
    {
        get => NewObject.Url;
        set
        {
            NewObject.Url = value;
        }
    }
}
