// Stand-in for Microsoft.Maui.ApplicationModel.MainThread (MAUI Essentials):
// the phone's UI thread is one background thread that runs the actions in the order they are given.
using System.Collections.Concurrent;

namespace Microsoft.Maui.ApplicationModel;

public static class MainThread
{
    private static readonly BlockingCollection<Action> Actions = new();
    private static readonly Thread Worker;

    static MainThread()
    {
        Worker = new Thread(() =>
        {
            foreach (var action in Actions.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true, Name = "MainThread" };
        Worker.Start();
    }

    public static bool IsMainThread => Thread.CurrentThread == Worker;

    public static void BeginInvokeOnMainThread(Action action) => Actions.Add(action);
}
