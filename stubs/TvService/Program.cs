// Starts the IPTV service stand-in (see TvServer.cs) on 127.0.0.1 and the port given, 8090 by
// default, until the process is stopped.
using TvService;

int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
var server = new TvServer(Path.Combine(AppContext.BaseDirectory, "data.json"), port);
server.Start();
Console.WriteLine($"TvService stand-in on http://127.0.0.1:{port}");
Thread.Sleep(Timeout.Infinite);
