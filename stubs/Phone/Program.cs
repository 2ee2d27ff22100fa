// Stands in for the phone app: connects to <pair URL>&deviceId=<id>, prints what the server
// sends, and sends each line typed on standard input.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using var socket = new ClientWebSocket();
await socket.ConnectAsync(new Uri($"{args[0]}&deviceId={Uri.EscapeDataString(args[1])}"), CancellationToken.None);

var receiving = Task.Run(async () =>
{
    var buffer = new byte[4096];
    try
    {
        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) break;
            Console.WriteLine(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
    }
    catch (WebSocketException) { }
    Console.WriteLine("Closed by the server");
});

var sending = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null && socket.State == WebSocketState.Open)
        await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(line)), WebSocketMessageType.Text, true, CancellationToken.None);
});

await Task.WhenAny(receiving, sending);
Environment.Exit(0); // a read still waiting on standard input would keep the process alive
