// Stand-in for the launcher's own servers: runs LauncherServer until Ctrl+C or the end of the process.
namespace RalmeToServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        var port = args.Length == 2 && args[0] == "--port" ? int.Parse(args[1]) : 5080;
        using var server = new LauncherServer(port).Start();
        Console.WriteLine("RALMETO_SERVER=" + server.BaseAddress);
        _ = Task.Run(() => server.ReadConsoleCommandsAsync(Console.In));
        using var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            done.Set();
        };
        done.Wait();
        return 0;
    }
}
