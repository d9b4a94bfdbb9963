// Plain stand-in for the cloud services used in development/tests, not the real thing.
// An HTTP proxy on 127.0.0.1: CONNECT host:443 is answered with TLS under a certificate from its own
// CA, and every request is served from the in-memory state by the handler for its host.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace AzureStandIn;

static class Program
{
    static int _port = 5081;

    static async Task<int> Main(string[] args)
    {
        string ca = "standin-ca.crt", data = null;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": _port = int.Parse(args[i + 1]); break;
                case "--ca": ca = args[i + 1]; break;
                case "--data": data = args[i + 1]; break;
                default: Console.Error.WriteLine("usage: AzureStandIn [--port 5081] [--ca standin-ca.crt] [--data data.json]"); return 2;
            }
        }
        State.DataPath = Path.GetFullPath(data ?? DefaultDataPath());
        State.Load();
        Certs.Init(Path.GetFullPath(ca));

        var listener = new TcpListener(IPAddress.Loopback, _port);
        listener.Start();
        Console.WriteLine($"AzureStandIn listening on 127.0.0.1:{_port}");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    /// <summary>data.json beside the project: found by walking up from the build output.</summary>
    static string DefaultDataPath()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "AzureStandIn.csproj")) && File.Exists(Path.Combine(d.FullName, "data.json")))
                return Path.Combine(d.FullName, "data.json");
        return Path.Combine(AppContext.BaseDirectory, "data.json");
    }

    static void Log(string line) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {line}");

    static async Task Serve(TcpClient client)
    {
        using var _ = client;
        var conn = new Conn(client.GetStream());
        string tunnelHost = null;
        Req r = null;
        try
        {
            while ((r = await conn.ReadRequest()) != null)
            {
                if (r.Method == "CONNECT")
                {
                    tunnelHost = r.Target.Split(':')[0].ToLowerInvariant();
                    await conn.WriteRaw("HTTP/1.1 200 Connection established\r\n\r\n");
                    Log($"CONNECT {r.Target} 200");
                    var ssl = new SslStream(conn.S, false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificateContext = Certs.For(tunnelHost),
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        ClientCertificateRequired = false,
                    });
                    conn = new Conn(ssl);
                    continue;
                }
                await conn.ReadBody(r);
                SetTarget(r, tunnelHost);
                Resp resp;
                try
                {
                    // Every request is handled while holding State.Sync, so requests run one at a
                    // time. TakeFault is checked first, so an injected fault replaces the normal
                    // answer.
                    lock (State.Sync) resp = State.TakeFault(r) ?? Dispatch(r);
                }
                catch (Exception e)
                {
                    Log($"ERROR {r.Method} {r.Host} {r.PathAndQuery}: {e}");
                    resp = Resp.ArmError(500, "StandInError", e.Message);
                }
                var close = string.Equals(r.H("Connection"), "close", StringComparison.OrdinalIgnoreCase)
                            || (r.Version == "HTTP/1.0" && !string.Equals(r.H("Connection"), "keep-alive", StringComparison.OrdinalIgnoreCase));
                await conn.WriteResponse(resp, r.Method == "HEAD", close);
                Log(resp.Unknown ? $"404 UNKNOWN {r.Method} {r.Host} {r.PathAndQuery}" : $"{r.Method} {r.Host} {r.PathAndQuery} {resp.Status}");
                if (close) break;
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        {
            // the peer closed the connection
        }
        catch (Exception e)
        {
            Log(e is AuthenticationException ? $"TLS FAILED for {tunnelHost}: {e.Message}" : $"ERROR on connection ({tunnelHost ?? "plain"}): {e}");
        }
    }

    /// <summary>Fills Host, Path and Query from an absolute target, the tunnel, or the Host header.</summary>
    static void SetTarget(Req r, string tunnelHost)
    {
        var t = r.Target;
        string host;
        var scheme = t.IndexOf("://", StringComparison.Ordinal);
        if (scheme > 0 && scheme < 6)
        {
            var rest = t.Substring(scheme + 3);
            var slash = rest.IndexOf('/');
            host = slash < 0 ? rest : rest.Substring(0, slash);
            t = slash < 0 ? "/" : rest.Substring(slash);
        }
        else host = tunnelHost ?? r.H("Host") ?? "";
        host = host.Split(':')[0].ToLowerInvariant();
        if (tunnelHost == null && (host is "" or "127.0.0.1" or "localhost")) host = "self";
        var q = t.IndexOf('?');
        r.Host = host;
        r.Path = q < 0 ? t : t.Substring(0, q);
        r.Query = q < 0 ? "" : t.Substring(q + 1);
    }

    static Resp Dispatch(Req r)
    {
        switch (r.Host)
        {
            case "self": return Own(r);
            case "login.microsoftonline.com": case "login.windows.net": case "login.microsoft.com": case "sts.windows.net":
                return Login.Handle(r);
            case "management.azure.com": return Arm.Handle(r);
            case "rdbroker.wvd.microsoft.com": return Broker.Handle(r);
            case "graph.microsoft.com": return Graph.HandleMsGraph(r);
            case "graph.windows.net": return Graph.HandleAadGraph(r);
        }
        if (r.Host.EndsWith(".ods.opinsights.azure.com")) return Collector.Handle(r);
        return Resp.NotFound();
    }

    /// <summary>The stand-in's own endpoints, reached without proxying.</summary>
    static Resp Own(Req r)
    {
        var p = r.Path.TrimEnd('/').ToLowerInvariant();
        if (p == "/_state" && r.Method == "GET") return Resp.Json(State.Snapshot());
        if (p == "/_state/reset" && r.Method == "POST")
        {
            State.Load();
            return Resp.Json(State.Snapshot());
        }
        if (p == "/_state/fail" && r.Method == "POST")
        {
            State.Faults.Add(r.BodyText);
            return Resp.Json(new System.Text.Json.Nodes.JsonArray(State.Faults.Select(f => (System.Text.Json.Nodes.JsonNode)f).ToArray()));
        }
        return Resp.NotFound();
    }
}
