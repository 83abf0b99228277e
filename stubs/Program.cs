// Starts the stand-in reader's TCP front: dotnet run --project stubs [port] (default 3000).
using ElsaBex.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
var front = new ReaderTcpFront(new StandInReader(), port);
front.Start();
Console.WriteLine($"Stand-in reader listening on 127.0.0.1:{front.Port}, firmware upload on http://127.0.0.1:80/ota_update_app");
Thread.Sleep(Timeout.Infinite);
