// Stand-in for the phone: creates the app as Android does (MainApplication.OnCreate), shows the app's log
// on the console as the phone's log would, and takes one command a line, from the arguments or from standard input.
using System.Diagnostics;
using Cytebex.Core.Logging;
using Cytebex.Phone;

Log.Logging.AddListener(new ConsoleTraceListener());
Phone.Start(Environment.GetEnvironmentVariable("CYTEBEX_HOME") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cytebex"));

var commands = args.Length > 0 ? args : ReadLines();
foreach (var line in commands)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    switch (words[0])
    {
        case "quit":
            return;
        default:
            Console.WriteLine($"unknown command: {words[0]}");
            break;
    }
}

static IEnumerable<string> ReadLines()
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        yield return line;
    }
}
