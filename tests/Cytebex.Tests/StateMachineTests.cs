using Cytebex.Platform.Common.StateMachine;

namespace Cytebex.Tests;

public class StateMachineTests
{
    private sealed class Machine : BaseStateMachine
    {
        public readonly List<string> Entered = new();
        private readonly State idle;
        private readonly State busy;
        private readonly State done;

        public Machine()
        {
            idle = new State("Idle", context => Entered.Add($"Idle:{context.Data}"));
            busy = new State("Busy", context =>
            {
                Entered.Add($"Busy:{context.Data}");
                OnEvent("Finish", "from busy");
                Entered.Add("Busy returned");
            });
            done = new State("Done", context => Entered.Add($"Done:{context.Data}"));
        }

        protected override State InitialState => idle;

        protected override void AddTransitions()
        {
            AddTransition(idle, "Start", busy);
            AddTransition(busy, "Finish", done);
        }
    }

    [Fact]
    public void TransitionRunsTargetHandlerWithDataAndTakesEventsRaisedInside()
    {
        var machine = new Machine();

        machine.Execute("boot");
        machine.OnEvent("Start", 42);

        Assert.Equal(new[] { "Idle:boot", "Busy:42", "Busy returned", "Done:from busy" }, machine.Entered);
        Assert.Equal("Done", machine.CurrentState.Name);
        Assert.Equal("Busy", machine.PreviousState.Name);
    }

    [Fact]
    public void EventWithoutTransitionFromCurrentStateIsIgnored()
    {
        var machine = new Machine();
        machine.Execute();

        machine.OnEvent("Finish");

        Assert.Equal(new[] { "Idle:" }, machine.Entered);
        Assert.Equal("Idle", machine.CurrentState.Name);
    }
}
