using Cytebex.Core.Logging;

namespace Cytebex.Platform.Common.StateMachine;

/// <summary>
/// A state machine whose transitions are (state, event) → state. Events are taken one at a time, in order:
/// an event raised by a handler or by another thread while one is being taken waits until that handler returns.
/// An event with no transition from the current state is ignored.
/// </summary>
public abstract class BaseStateMachine
{
    private readonly Dictionary<(State, string), State> transitions = new();
    private readonly Queue<Action> pending = new();
    private bool processing;
    private volatile State currentState;
    private volatile State previousState;

    protected abstract State InitialState { get; }

    protected abstract void AddTransitions();

    public State CurrentState => currentState;

    public State PreviousState => previousState;

    protected void AddTransition(State from, string evt, State to)
    {
        transitions[(from, evt)] = to;
    }

    /// <summary>
    /// Enters the initial state, its handler getting <paramref name="data"/>
    /// </summary>
    public void Execute(object data = null)
    {
        Take(() =>
        {
            if (transitions.Count == 0)
            {
                AddTransitions();
            }

            Enter(InitialState, data);
        });
    }

    public void OnEvent(string evt, object data = null)
    {
        Take(() =>
        {
            if (CurrentState != null && transitions.TryGetValue((CurrentState, evt), out var target))
            {
                Enter(target, data);
            }
            else
            {
                Log.Debug(LogEnum.A0001, nameof(OnEvent), this, evt);
            }
        });
    }

    public override string ToString() => $"{GetType().Name}[{CurrentState}]";

    private void Enter(State state, object data)
    {
        previousState = currentState;
        currentState = state;
        state.Action(new Context(data));
    }

    private void Take(Action step)
    {
        lock (pending)
        {
            pending.Enqueue(step);
            if (processing)
            {
                return;
            }

            processing = true;
        }

        while (true)
        {
            Action next;
            lock (pending)
            {
                if (pending.Count == 0)
                {
                    processing = false;
                    return;
                }

                next = pending.Dequeue();
            }

            try
            {
                next();
            }
            catch (Exception e)
            {
                Log.Exception($"{this} handler failed", e, nameof(OnEvent));
            }
        }
    }
}
