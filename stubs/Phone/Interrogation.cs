// Stand-in for the app's interrogation screen, which this slice does not hold: the workflow on the implant's
// channel, run on the scripts of a file, committed, aborted, and its session record.
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Platform.IMD;
using Cytebex.Platform.IMD.Workflow;
using Cytebex.Platform.IMD.Workflow.Exceptions;
using Cytebex.Platform.IMD.Workflow.Json;
using Cytebex.Platform.IMD.Workflow.SessionRecord;
using Newtonsoft.Json;

namespace Cytebex.Phone;

public static class Interrogation
{
    /// <summary>The workflow of the last interrogation</summary>
    public static IWorkflow Workflow { get; private set; }

    /// <summary>
    /// Runs the scripts of the file on the implant the app is connected to
    /// </summary>
    public static string Interrogate(string scriptsFile)
    {
        var device = ServiceUtil.Get<IDevice>();
        var config = Bluetooth.AppBluetoothConfig;
        var sessionData = new SessionData
        {
            SerialNumber = device.SerialNumber,
            ModelNumber = device.ModelNumber,
            FamilyId = device.ImplantableDeviceType == ImplantableDeviceType.ICM2 ? SessionData.FamilyIdICM2 : SessionData.FamilyIdICM
        };
        Workflow = new Workflow(device.Channel, new RawDeviceDataGenerator(), sessionData, config, config.BleSessionConfirmationPayload, false);
        device.StartWorkflowSession();
        try
        {
            var scripts = JsonConvert.DeserializeObject<List<DeviceInteractionScript>>(File.ReadAllText(scriptsFile));
            return Show(Workflow.Execute(scripts));
        }
        catch (ScriptLoadingException ex)
        {
            return $"{WorkflowResultCode.LoadingError}: {ex.Message}";
        }
        catch (WorkflowExecutionException ex)
        {
            return $"{WorkflowResultCode.ExecutionError}: {ex.Message}";
        }
    }

    public static string Commit() => Show(Workflow.ExecutePostCommit());

    private static string Show(WorkflowResult result) =>
        $"{result.WorkflowResultCode} (script {result.ScriptId}, DIM result {result.DimResult?.ToString() ?? "none"}, response {result.DimResponse?.AsHexString(" ")})" +
        $"{Environment.NewLine}scripts: {string.Join(", ", Workflow.DimScriptsExecutionStatus.ScriptExecutionStatus.Select(status => $"{status.Key} {status.Value}"))}";
}
