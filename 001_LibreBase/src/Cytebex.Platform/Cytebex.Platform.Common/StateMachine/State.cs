namespace Cytebex.Platform.Common.StateMachine;

/// <summary>
/// A named state and the handler that runs when it is entered
/// </summary>
public class State
{
    public State(string name, Handler action)
    {
        Name = name;
        Action = action;
    }

    public string Name { get; }

    public Handler Action { get; }

    public override string ToString() => Name;
}
