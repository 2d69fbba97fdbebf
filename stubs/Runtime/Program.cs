// Stand-in for the local runtime's start: serves RuntimeServer on --url [--token T] until stopped.
using EchoMimics.Runtime;

string url = "http://127.0.0.1:17841", token = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--url") url = args[i + 1];
    if (args[i] == "--token") token = args[i + 1];
}
using var server = new RuntimeServer(url, token);
Console.WriteLine($"Runtime stand-in listening on {url}");
await Task.Delay(Timeout.Infinite);
