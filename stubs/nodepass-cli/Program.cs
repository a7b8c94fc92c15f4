// Stand-in for the NodePass core (nodepass-cli.exe), written from the app's callers alone. It takes
// one argument, master://HOST:PORT?log=info, holds HOST:PORT over TCP, logs the two lines that the
// window reads (the master's address and its API key) and runs until it is killed.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

const string KeyFile = "master.key";

try
{
    var uri = new Uri(args.Length == 1 ? args[0] : throw new ArgumentException("usage: nodepass-cli master://HOST:PORT?log=info"));
    if (uri.Scheme != "master" || uri.Port <= 0)
    {
        throw new ArgumentException($"invalid master address: {args[0]}");
    }

    var listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
    listener.Start();
    Log("INFO", $"Master started: {listener.LocalEndpoint}");

    var key = File.Exists(KeyFile) ? File.ReadAllText(KeyFile).Trim() : "";
    if (key.Length > 0)
    {
        Log("INFO", $"API Key loaded: {key}");
    }
    else
    {
        key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        File.WriteAllText(KeyFile, key);
        Log("INFO", $"API Key created: {key}");
    }

    while (true)
    {
        listener.AcceptTcpClient().Dispose();
    }
}
catch (Exception ex) when (ex is ArgumentException or FormatException or SocketException)
{
    Log("ERROR", ex.Message);
    return 1;
}

static void Log(string level, string message) =>
    (level == "ERROR" ? Console.Error : Console.Out).WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
