using Cytebex.Platform.IMD.Workflow.Data;

namespace Cytebex.Platform.IMD.Workflow.SessionRecord
{
    /// <summary>
    /// Builds the session record XML from the session header and the snapshots of the implant's attributes
    /// </summary>
    public interface IRawDeviceDataGenerator
    {
        string RawDeviceData { get; }

        void CreateSessionRecord();

        void AddSessionData(ISessionData sessionData);

        void AddSnapshot(string identifier, AttributeRepository attributeRepository);
    }
}
