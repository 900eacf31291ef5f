// WikiPayam stand-in program: runs WikiPayamServer (the small working replacement for the WikiPayam
// SMS API) on a loopback port until Ctrl+C, printing each message it accepts.
// Usage: dotnet run --project stubs/WikiPayam -- PORT TOKEN BALANCE
using MiteVio.Stubs.WikiPayam;

if (args.Length != 3 || !int.TryParse(args[0], out var port) || !int.TryParse(args[2], out var balance))
{
    Console.Error.WriteLine("usage: WikiPayam PORT TOKEN BALANCE");
    return 2;
}

Console.OutputEncoding = System.Text.Encoding.UTF8;
using var server = new WikiPayamServer(args[1], balance);
server.Accepted += sms => Console.WriteLine($"[{sms.MessageId}] {sms.Sender} -> {sms.Receiver}: {sms.Message}");
server.Start(port);
Console.WriteLine($"WikiPayam stand-in: set WikiPayam BaseUrl to {server.BaseUrl} (token {args[1]}, balance {balance}). Ctrl+C stops it.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
