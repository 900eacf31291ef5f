// PBX stand-in program: runs PbxServer, the small working AMI server that replaces the PBX here.
using MiteVio.Stubs.Pbx;

// Usage: Pbx PORT USERNAME SECRET (PORT 0 picks a free one). Blocks of "Key: Value" lines read from
// standard input, each ended by a blank line, go out as events to every logged-in client. The server
// keeps running after standard input ends, until Ctrl+C or SIGTERM.
if (args.Length != 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: Pbx PORT USERNAME SECRET");
    return 2;
}

await using PbxServer server = new(args[1], args[2]);
server.Start(port);
Console.WriteLine($"PBX stand-in listening on 127.0.0.1:{server.Port}");

TaskCompletionSource stopped = new();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();

List<string> block = [];
while (Console.ReadLine() is { } line)
{
    if (line.Trim().Length > 0)
    {
        block.Add(line);
        continue;
    }
    if (block.Count > 0)
        await server.SendEventAsync(string.Join("\n", block));
    block.Clear();
}
if (block.Count > 0)
    await server.SendEventAsync(string.Join("\n", block));

await stopped.Task;
return 0;
