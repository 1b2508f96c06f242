// A small stand-in for an APRS-IS server, for trying PacketConsolePro locally.
// Not a real APRS-IS server: no filters, no duplicate checks, no uplink.
// Run: dotnet run --project stubs/AprsIsServer -- 14580

using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace AprsIsServer;

internal sealed class Client(TcpClient tcp)
{
    public TcpClient Tcp { get; } = tcp;
    public string Call { get; set; } = "?";
    public bool LoggedIn { get; set; }
    public bool Verified { get; set; }
    public StreamWriter? Writer { get; set; }

    public void Send(string line)
    {
        try
        {
            lock (this) Writer?.WriteLine(line);
        }
        catch (Exception) { /* client went away; its own reader will clean up */ }
    }
}

internal static class Program
{
    private const string ServerName = "STANDIN";
    private static readonly List<Client> Clients = [];

    private static async Task Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 14580;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"# AprsIsServer stand-in listening on 127.0.0.1:{port} (Ctrl+C or SIGTERM to stop)");

        using var stop = new CancellationTokenSource();
        void Stop(PosixSignalContext ctx) { ctx.Cancel = true; stop.Cancel(); }
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);   // Ctrl+C
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop); // kill

        try
        {
            while (true)
            {
                TcpClient tcp = await listener.AcceptTcpClientAsync(stop.Token);
                _ = Task.Run(() => ServeAsync(new Client(tcp)));
            }
        }
        catch (OperationCanceledException) { }

        listener.Stop();
        lock (Clients) foreach (var c in Clients) c.Tcp.Close();
        Console.WriteLine("# stopped");
    }

    private static async Task ServeAsync(Client client)
    {
        string peer = client.Tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        Console.WriteLine($"# connect {peer}");
        lock (Clients) Clients.Add(client);
        try
        {
            using NetworkStream stream = client.Tcp.GetStream();
            using var reader = new StreamReader(stream, Encoding.Latin1);
            client.Writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
            // The stub greets once on connect and then sends nothing on its own, whereas a real
            // APRS-IS server also sends comment lines periodically as a keepalive.
            client.Send("# AprsIsServer stand-in");

            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length == 0 || line.StartsWith('#')) continue; // keepalive / comment

                if (!client.LoggedIn)
                {
                    if (!Login(client, line)) break;
                    continue;
                }

                if (!client.Verified)
                {
                    client.Send("# unverified login, line refused");
                    Console.WriteLine($"{client.Call} (unverified, refused): {line}");
                    continue;
                }

                Console.WriteLine($"{client.Call}: {line}");
                Relay(client, line);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            lock (Clients) Clients.Remove(client);
            client.Tcp.Close();
            Console.WriteLine($"# disconnect {peer} ({client.Call})");
        }
    }

    // "user CALL pass N vers SOFTWARE VERSION [filter ...]"
    private static bool Login(Client client, string line)
    {
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].Equals("user", StringComparison.OrdinalIgnoreCase))
        {
            client.Send("# login expected: user CALL pass N vers SOFTWARE VERSION");
            Console.WriteLine($"# bad login from {client.Tcp.Client.RemoteEndPoint}: {line}");
            return false;
        }

        string call = parts[1];
        int passIndex = Array.FindIndex(parts, p => p.Equals("pass", StringComparison.OrdinalIgnoreCase));
        bool hasPass = passIndex > 0 && passIndex + 1 < parts.Length
                       && int.TryParse(parts[passIndex + 1], out int pass) && pass == Passcode(call);

        client.Call = call;
        client.LoggedIn = true;
        client.Verified = hasPass;
        string state = hasPass ? "verified" : "unverified";
        client.Send($"# logresp {call} {state}, server {ServerName}");
        Console.WriteLine($"# login {call} {state}: {line}");
        return true;
    }

    // APRS-IS passcode of the base call (upper-cased, SSID removed).
    private static int Passcode(string call)
    {
        string baseCall = call.Split('-')[0].ToUpperInvariant();
        int hash = 0x73e2;
        for (int i = 0; i < baseCall.Length; i += 2)
        {
            hash ^= baseCall[i] << 8;
            if (i + 1 < baseCall.Length) hash ^= baseCall[i + 1];
        }
        return hash & 0x7fff;
    }

    private static void Relay(Client from, string line)
    {
        Client[] others;
        lock (Clients) others = Clients.Where(c => c != from && c.LoggedIn).ToArray();
        // Lines go out exactly as the client sent them; a real APRS-IS server adds a q construct,
        // such as qAC with its server name, to the path of a packet from a verified client before
        // passing it on.
        foreach (var c in others) c.Send(line);
    }
}
