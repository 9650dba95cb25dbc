// Stand-in for the client UI: prints each notification of the service and sends each input line
// "method [json-array-of-params]" as a request, printing its answer; all as one JSON line each.
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

using var client = new TcpClient();
await client.ConnectAsync(Option("--host") ?? "127.0.0.1",
    int.Parse(Option("--port") ?? throw new ArgumentException("Usage: UiClient --port P [--host H]")));
var stream = client.GetStream();
var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
TaskCompletionSource? answered = null;

void Print(JsonNode node)
{
    lock (writer)
    {
        Console.WriteLine(node.ToJsonString());
    }
}

var reading = Task.Run(async () =>
{
    using var reader = new StreamReader(stream);
    while (await reader.ReadLineAsync() is { } line)
    {
        var message = JsonNode.Parse(line)!.AsObject();
        message.Remove("jsonrpc");
        Print(message);
        if (!message.ContainsKey("method"))
        {
            answered?.TrySetResult();
        }
    }
});

var sending = Task.Run(async () =>
{
    var id = 0;
    while (Console.ReadLine()?.Trim() is { } line)
    {
        if (line.Length == 0)
        {
            continue;
        }

        var space = line.IndexOf(' ');
        JsonArray parameters;
        try
        {
            parameters = space < 0 ? [] : JsonNode.Parse(line[(space + 1)..])!.AsArray();
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            Print(new JsonObject { ["input"] = line, ["error"] = "parameters must be a JSON array" });
            continue;
        }

        answered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await writer.WriteLineAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0", ["id"] = ++id, ["method"] = space < 0 ? line : line[..space], ["params"] = parameters
        }.ToJsonString());
        await Task.WhenAny(answered.Task, reading);
    }
});

// Ends at the end of the input (once its last request is answered) or when the service closes.
await Task.WhenAny(sending, reading);
