namespace Cytebex.Platform.Common.StateMachine;

/// <summary>
/// What a state's <see cref="Handler"/> is given on entry: the data of the event that led there
/// </summary>
public class Context
{
    public Context(object data = null)
    {
        Data = data;
    }

    public object Data { get; }
}
