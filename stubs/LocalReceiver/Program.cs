// Stands in for the local program that takes the phone's data lines: listens on 127.0.0.1
// (port 5152, or the first argument), prints each line and answers OK, or the word after --reply.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

var replyAt = Array.IndexOf(args, "--reply");
var reply = replyAt >= 0 && replyAt + 1 < args.Length ? args[replyAt + 1] : "OK";
var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5152;

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{port}, answering {reply}");
while (true)
{
    using var client = listener.AcceptTcpClient();
    using var stream = client.GetStream();
    Console.WriteLine("RECV: " + new StreamReader(stream).ReadLine());
    using var writer = new StreamWriter(stream);
    writer.Write(reply + "\n");
}
