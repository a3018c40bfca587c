// Stand-in for what can't be had here, in one program:
//   StandIn serve <folder> <port>   the release, notices and queue servers (see StandInServer)
//   StandIn --client-root <root>    the Asia shield: prints READY and waits
//   StandIn                         the game client: writes what the launcher handed it to
//                                   launch.log in its working directory, then waits to be closed
using System.IO.Pipes;

if (args is ["serve", var folder, var port])
{
    using var server = new StandIn.StandInServer(folder, int.Parse(port));
    Console.WriteLine($"Serving {folder} on http://127.0.0.1:{port}/");
    Thread.Sleep(Timeout.Infinite);
}
else if (args is ["--client-root", ..])
{
    Console.WriteLine("READY");
    Thread.Sleep(Timeout.Infinite);
}
else
{
    var log = new List<string>();
    if (Environment.GetEnvironmentVariable("RO3_LAUNCH_PROOF_PIPE") is { Length: > 0 } handle)
    {
        using var pipe = new AnonymousPipeClientStream(PipeDirection.In, handle);
        log.Add("proof=" + new StreamReader(pipe).ReadLine());
    }
    foreach (string name in new[] { "RO3_LAUNCH_TOKEN", "RO3_ORIGIN_AUTH", "RO3_ORIGIN_CDN", "RO3_ORIGINS_PROOF" })
    {
        log.Add(name + "=" + Environment.GetEnvironmentVariable(name));
    }
    File.WriteAllLines("launch.log", log);
    Console.WriteLine("Game client stand-in running; close this window to end it.");
    Thread.Sleep(Timeout.Infinite);
}
