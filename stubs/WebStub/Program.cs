// Stand-in server: starts StubServer (see StubServer.cs) on the prefix given, and runs until stopped.
using WebStub;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8766/";
using var server = new StubServer(prefix);
Console.WriteLine($"Stand-in for Spotify and the lyrics host on {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);
