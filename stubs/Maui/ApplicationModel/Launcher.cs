// Stand-in for Microsoft.Maui.ApplicationModel.Launcher (MAUI Essentials): the phone shows the address
// it would open on its console, as there is no browser or store app on this machine.
namespace Microsoft.Maui.ApplicationModel;

public interface ILauncher
{
    Task<bool> TryOpenAsync(Uri uri);
}

public class Launcher : ILauncher
{
    public static ILauncher Default { get; } = new Launcher();

    public Task<bool> TryOpenAsync(Uri uri)
    {
        Console.WriteLine($"phone opens {uri}");
        return Task.FromResult(true);
    }
}
