// Stand-in for the Drasavo accounting server, which these machines can't reach. It serves only
// what DralaNor's shell update asks for: GET /api/app-build answers {"build":"<id>"}, the id a hash
// of the served folder's files, and GET /<path> answers that file's bytes.
// Usage: mono AccountingServer.exe <folder> <prefix such as http://127.0.0.1:8080/>
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace DralaNor;

public sealed class AccountingServer : IDisposable
{
    private readonly string _root;
    private readonly TextWriter _log;
    private readonly HttpListener _listener = new();

    public AccountingServer(string root, string prefix, TextWriter log)
    {
        _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        _log = TextWriter.Synchronized(log);
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private static void Main(string[] args)
    {
        using var server = new AccountingServer(args[0], args[1], Console.Out);
        Console.WriteLine($"Serving {args[0]} at {args[1]} as build {server.Build()}; Ctrl+C stops.");
        Thread.Sleep(Timeout.Infinite);
    }

    public string Build()
    {
        using var sha = SHA256.Create();
        foreach (var file in Directory.GetFiles(_root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var name = Encoding.UTF8.GetBytes(file.Substring(_root.Length));
            var bytes = File.ReadAllBytes(file);
            sha.TransformBlock(name, 0, name.Length, null, 0);
            sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return BitConverter.ToString(sha.Hash, 0, 8).Replace("-", "").ToLowerInvariant();
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.GetContext();
            }
            catch (HttpListenerException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var file = Path.GetFullPath(Path.Combine(_root, path.TrimStart('/')));
            var body = path == "/api/app-build"
                ? Encoding.UTF8.GetBytes($"{{\"build\":\"{Build()}\"}}")
                : file.StartsWith(_root, StringComparison.Ordinal) && File.Exists(file) ? File.ReadAllBytes(file) : null;
            response.StatusCode = body is null ? 404 : 200;
            _log.WriteLine($"{context.Request.HttpMethod} {path} {response.StatusCode}");
            if (body is not null)
            {
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }

    public void Dispose()
    {
        _listener.Close();
    }
}
