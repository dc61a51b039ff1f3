using System.Text;
using AbtBleCommProxy;
using Cytebex.Core.Extensions;
using Cytebex.Core.Repository;
using Cytebex.Phone;
using Cytebex.Platform.IMD;
using Cytebex.Platform.IMD.Workflow;
using Cytebex.Platform.IMD.Workflow.Execution.Protocol;
using Cytebex.Platform.IMD.Workflow.Json;
using Cytebex.Platform.IMD.Workflow.SessionRecord;

namespace Cytebex.Tests;

public class InterrogationTests
{
    private static readonly string ScriptsFile = Path.Combine(AppContext.BaseDirectory, "scripts.json");

    private static DeviceInteractionScript Script(string id, params Instruction[] instructions) =>
        new() { Id = id, DimVersion = "2.1", Instructions = instructions };

    private static Instruction Read(string payload, string requestType = "0x60") => new() { RequestType = requestType, Payload = payload };

    private static Instruction Handling(string payload) => new() { CmdType = Instruction.FailureHandlingCmdType, Payload = payload };

    private static WorkflowResultCode Run(DeviceInteractionScript script)
    {
        var config = Bluetooth.AppBluetoothConfig;
        return new Workflow(ServiceUtil.Get<IDevice>().Channel, new RawDeviceDataGenerator(), new SessionData(), config, null, false).ExecuteCustomScript(script);
    }

    [Fact]
    public void InterrogationReadsTheImplantIntoTheSessionRecordAndPostCommitClears()
    {
        new PhoneSession("5200001").Ready();

        var result = Interrogation.Interrogate(ScriptsFile);
        var record = Interrogation.Workflow.GetRawDeviceData(false);

        Assert.StartsWith("Successful (script 830", result);
        Assert.EndsWith("scripts: 1-100 True, 2-200 True, 3-300 True, 4-400 True, 5-500 True, 6-830 True, 7-887 False", result);
        Assert.Contains($"ObjectID=\"1\" AttributeID=\"1\" EncodedValue=\"{Encoding.ASCII.GetBytes("5200001").AsHexString()}\"", record);
        Assert.Matches("<realtimeClock>[0-9]+</realtimeClock>", record);
        Assert.Contains("<identifier>interrogation</identifier>", record);
        Assert.Matches("ObjectID=\"514\" AttributeID=\"1\" EncodedValue=\"[0-9a-f]{1200}\"", record);

        Assert.StartsWith("Successful (script 887, DIM result 0", Interrogation.Commit());
        Assert.True(Interrogation.Workflow.Cleared);
    }

    [Fact]
    public void FailureHandlingRetriesIgnoresOrTerminates()
    {
        new PhoneSession("5200002").Ready();

        Assert.Equal(WorkflowResultCode.FailedCommand, Run(Script("1", Read("01 7f"))));
        Assert.Equal(WorkflowResultCode.Successful, Run(Script("2", Handling("DIM_FAILURE;IgnoreAndProceed;0"), Read("01 7f"), Read("01 02"))));
        Assert.Equal(WorkflowResultCode.FailedNoRetry, Run(Script("3", Handling("DIM_FAILURE;TerminateNoRetry;0"), Read("01 7f"))));
    }

    [Fact]
    public void ScriptIsRestartedOnceAfterATelemetryFailure()
    {
        var phone = new PhoneSession("5200003").Ready();
        var script = Script("4", Handling("TELEM_FAILURE;RestartScript;1"),
            new Instruction { CmdType = Instruction.SessionRecordDataSetNameCmdType, Payload = "restarted" },
            new Instruction { RequestType = "0x64", Payload = "82 00 03 01 07" });
        var drop = Task.Delay(150).ContinueWith(_ => Simulation.DropLink());

        Assert.Equal(WorkflowResultCode.Successful, Run(script));
        Assert.True(drop.Result);
        phone.Next("reconnected");
    }

    [Fact]
    public void WorkflowRecoversFromAnOutOfSequenceNumber()
    {
        new PhoneSession("5200004").Ready();

        Assert.Equal(WorkflowResultCode.Successful, Run(Script("5", Read("01 02"))));
        Assert.Equal(WorkflowResultCode.Successful, Run(Script("6", Read("01 02"))));
    }

    [Fact]
    public void WorkflowExecutedAgainRunsEachScriptOnce()
    {
        new PhoneSession("5200005").Ready();
        var workflow = new Workflow(ServiceUtil.Get<IDevice>().Channel, new RawDeviceDataGenerator(), new SessionData(), Bluetooth.AppBluetoothConfig, null, false);
        var scripts = new[] { Script("7", Read("01 02")) };

        workflow.Execute(scripts);

        Assert.Equal(WorkflowResultCode.Successful, workflow.Execute(scripts).WorkflowResultCode);
        Assert.Equal(new[] { "1-7" }, workflow.DimScriptsExecutionStatus.ScriptExecutionStatus.Keys);
    }

    [Theory]
    [InlineData(0, "00")]
    [InlineData(127, "7f")]
    [InlineData(128, "81 80")]
    [InlineData(256, "82 00 01")]
    public void LengthCodecAtItsBoundaries(int length, string encoded)
    {
        Assert.Equal(encoded, EncodingProtocol.EncodeLength(length).AsHexString(" "));
        Assert.Equal(length, DecodingProtocol.DecodeLength(("00 " + encoded).HexStringAsByteArray(), 1).Length);
    }

    [Theory]
    [InlineData(127, "7f")]
    [InlineData(128, "81 00")]
    [InlineData(256, "82 00")]
    [InlineData(49443, "83 82 23")]
    public void ObjectIdCodecAtItsBoundaries(int objectId, string encoded)
    {
        Assert.Equal(encoded, EncodingProtocol.EncodeObjectId((ushort)objectId).AsHexString(" "));
        Assert.Equal(objectId, DecodingProtocol.DecodeObjectId(encoded.HexStringAsByteArray(), 0).ObjectId);
    }
}
