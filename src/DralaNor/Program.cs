/*
 * Runs a desktop window that hosts a WebView2 browser and serves the accounting web app's
 * front-end files from a local cache instead of the network. At load, files from a zip beside the
 * executable are copied into the cache, the browser is created, requests to the app's host are
 * intercepted and the start page opens. The request handler maps each URL path to a cached file,
 * an empty 404, or a pass-through to the network, and API and download paths are never answered
 * locally. After navigation, a sync compares the server's build id with a local stamp, downloads
 * the listed shell files when they differ, and reloads the page unless the user is typing in a
 * form field.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DralaNor;

internal static class Program
{
    /// <summary>
    /// WinForms and WebView2 both need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new AccountingWindow());
    }
}

/// <summary>
/// The cache path is fixed in the constructor: the bundled-zip copy and the server sync write into
/// it, and request interception reads from it.
/// </summary>
internal sealed class AccountingWindow : Form
{
    private readonly string _shellRoot;
    private readonly WebView2Host _web = new();
    /// <summary>
    /// Stays null until the browser core exists, and the request handler does nothing while it is
    /// null.
    /// </summary>
    private CoreWebView2Environment? _env;

    public AccountingWindow()
    {
        Text = "DralaNor";
        // Falls back to a 1280x800 area when no primary screen is reported.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        StartPosition = FormStartPosition.Manual;
        Bounds = area;
        MinimumSize = new Size(900, 640);
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(16, 33, 28);

        _shellRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Drasavo", "Accounting", "shell");

        _web.Dock = DockStyle.Fill;
        Controls.Add(_web);
        // Browser setup runs on Load because it awaits asynchronous WebView2 creation, which a
        // constructor cannot do.
        Load += OnLoad;
    }

    /// <summary>
    /// As an async void handler, any exception escaping it would be lost, so all work sits in one
    /// try. The outer catch turns any setup failure, such as a missing WebView2 runtime, into a
    /// full-window message with a download button, while sync failures are caught on their own and
    /// never reach it.
    /// </summary>
    private async void OnLoad(object? sender, EventArgs e)
    {
        try
        {
            // The cache must be filled before navigation so the first intercepted request can find
            // index.html.
            EnsureShell(ZipBesideExe(), _shellRoot);
            var data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Drasavo", "Accounting", "WebView2");
            Directory.CreateDirectory(data);

            // A null browser folder selects the installed runtime; the user data folder sits under
            // local app data.
            var env = await CoreWebView2Environment.CreateAsync(null, data, null);
            await _web.Ensure(env);
            var core = _web.Core;
            _env = core.Environment;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.IsZoomControlEnabled = true;

            // Marking the request handled stops WebView2 from opening its own window; only
            // absolute http or https links go to the default browser, and anything else is
            // dropped.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                if (!string.IsNullOrWhiteSpace(args.Uri) &&
                    Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) &&
                    (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
                {
                    Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                }
            };
            // The filter limits interception events to the app's host, and the handler checks the
            // host again.
            core.AddWebResourceRequestedFilter(
                "https://accounting.drasavo.example/*",
                CoreWebView2WebResourceContext.All,
                CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += OnWebResourceRequested;

            core.Navigate("https://accounting.drasavo.example/?app=desktop");

            // After first paint: pull a newer bundle from the server.
            try
            {
                // SyncShell returns true only when new files were written, so an unchanged build
                // never triggers a reload.
                if (await SyncShell())
                {
                    await ReloadIfIdle();
                }
            }
            catch
            {
                // Offline or blocked — the bundled shell keeps working.
            }
        }
        catch (Exception ex)
        {
            Controls.Remove(_web);
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 33, 28) };
            var label = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 14f),
                Text = "DralaNor needs the Microsoft Edge WebView2 runtime.\r\n\r\n" +
                       "Install it, then open DralaNor again.\r\n\r\n" + ex.Message
            };
            var button = new Button
            {
                Text = "Download WebView2",
                Dock = DockStyle.Bottom,
                Height = 48,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(31, 168, 148),
                ForeColor = Color.Black
            };
            button.Click += (_, _) => Process.Start(new ProcessStartInfo(
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
            panel.Controls.Add(label);
            panel.Controls.Add(button);
            Controls.Add(panel);
        }
    }

    /// <summary>
    /// Leaving args.Response unset sends the request to the network, so every early return and the
    /// catch fall back to the live server.
    /// </summary>
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (_env is null)
        {
            return;
        }

        try
        {
            var request = args.Request;
            if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out var uri))
            {
                return;
            }

            if (!uri.Host.Equals("accounting.drasavo.example", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only GET and HEAD can be answered from the cache; a POST or PUT always goes to the
            // server.
            var method = request.Method ?? "GET";
            if (!method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                !method.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var hit = MapShell(uri.AbsolutePath, _shellRoot);
            if (hit.Kind == ShellMap.Pass)
            {
                return;
            }

            if (hit.Kind == ShellMap.Block)
            {
                // A blocked path gets an empty local 404, so the request never reaches the server.
                args.Response = _env.CreateWebResourceResponse(
                    new MemoryStream(Array.Empty<byte>()),
                    404,
                    "Not Found",
                    "Content-Type: text/plain\r\n");
                return;
            }

            // The open file stream becomes the response body, and no-store makes the browser read
            // files replaced by a later sync rather than an older copy.
            var stream = File.OpenRead(hit.Path);
            args.Response = _env.CreateWebResourceResponse(
                stream,
                200,
                "OK",
                $"Content-Type: {hit.Mime}\r\nCache-Control: no-store\r\n");
        }
        catch
        {
            // Let the network handle the request.
        }
    }

    /// <summary>
    /// The script returns "busy" without reloading while focus is in an input, textarea or select,
    /// so typing isn't lost; the new files are then picked up on the next navigation. Its result
    /// isn't read.
    /// </summary>
    private async Task ReloadIfIdle()
    {
        try
        {
            await _web.Core.ExecuteScriptAsync(
                @"(function () {
  var el = document.activeElement;
  if (el && el !== document.body) {
    var tag = (el.tagName || """").toUpperCase();
    if (tag === ""INPUT"" || tag === ""TEXTAREA"" || tag === ""SELECT"") return ""busy"";
  }
  location.reload();
  return ""reload"";
})()");
        }
        catch
        {
            // Page is mid-navigation or script is blocked.
        }
    }

    // Files that ship with the accounting app. Checked against the build the
    // server advertises; anything new or changed rides in on this sync.
    private static readonly string[] ShellFiles =
    {
        "index.html",
        "css/account.css",
        "js/engine.js",
        "js/app.js",
        "sw.js",
        "manifest.webmanifest",
    };

    /// <summary>
    /// Returns false on every path that leaves the cache unchanged: unreadable build info, a
    /// missing or empty build, a matching stamp, or an empty download. Exceptions thrown while
    /// downloading or copying reach the caller's catch.
    /// </summary>
    private async Task<bool> SyncShell()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        // The DRALANOR_SERVER environment variable replaces the base URL, and the same file paths
        // are appended to it.
        var server = Environment.GetEnvironmentVariable("DRALANOR_SERVER") ?? "https://accounting.drasavo.example";

        string build;
        try
        {
            var info = await http.GetStringAsync(server + "/api/app-build");
            using var doc = JsonDocument.Parse(info);
            if (!doc.RootElement.TryGetProperty("build", out var b))
            {
                return false;
            }

            build = b.GetString() ?? "";
        }
        catch
        {
            return false;
        }

        if (build.Length == 0)
        {
            return false;
        }

        // Already holding this build → nothing to do (the common case).
        var stampPath = Path.Combine(_shellRoot, "build.txt");
        // Trimmed, so a stamp file holding "42" plus a newline still matches a server build of
        // "42" and skips the download.
        var have = File.Exists(stampPath) ? File.ReadAllText(stampPath).Trim() : "";
        if (have == build)
        {
            return false;
        }

        // Download everything to a side folder first; only swap files into
        // place once every one arrived whole. A failure mid-download leaves
        // the current shell untouched.
        var incoming = Path.Combine(_shellRoot, "incoming");
        // Clears files left by an interrupted run so they can't mix with this download.
        if (Directory.Exists(incoming))
        {
            Directory.Delete(incoming, true);
        }

        Directory.CreateDirectory(incoming);

        foreach (var rel in ShellFiles)
        {
            var bytes = await http.GetByteArrayAsync(server + "/" + rel);
            // An empty body counts as a failed sync; the partial side folder is deleted at the
            // start of the next one.
            if (bytes.Length == 0)
            {
                return false;
            }

            var local = Path.Combine(incoming, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            await File.WriteAllBytesAsync(local, bytes);
        }

        // This pass starts only after every file downloaded, and overwrites each file in place.
        foreach (var rel in ShellFiles)
        {
            var src = Path.Combine(incoming, rel.Replace('/', Path.DirectorySeparatorChar));
            var dst = Path.Combine(_shellRoot, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst, true);
        }

        // Written only after every copy, so a failure during copying keeps the old stamp and the
        // next sync retries.
        await File.WriteAllTextAsync(stampPath, build);

        try
        {
            Directory.Delete(incoming, true);
        }
        catch
        {
            // Leftover folder is harmless.
        }

        return true;
    }

    /// <summary>
    /// Uses the entry assembly's folder, falling back to the base directory when Location is empty,
    /// as it is in single-file publishing.
    /// </summary>
    private static string ZipBesideExe()
    {
        var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        var dir = string.IsNullOrEmpty(exe) ? AppContext.BaseDirectory : Path.GetDirectoryName(exe)!;
        return Path.Combine(dir, "shell.zip");
    }

    /// <summary>
    /// The stamp is the zip's last-write time in ticks; files are copied again only when a new zip
    /// has a different time, or when index.html or the stamp is missing from the cache.
    /// </summary>
    private static void EnsureShell(string zipPath, string cacheRoot)
    {
        Directory.CreateDirectory(cacheRoot);
        // Without a zip the cache stays as it is, holding whatever earlier copies or syncs left.
        if (!File.Exists(zipPath))
        {
            return;
        }

        var stamp = File.GetLastWriteTimeUtc(zipPath).Ticks.ToString();
        var cachedStamp = Path.Combine(cacheRoot, "bundled.txt");
        var indexFile = Path.Combine(cacheRoot, "index.html");
        if (File.Exists(indexFile) && File.Exists(cachedStamp) &&
            File.ReadAllText(cachedStamp).Trim() == stamp)
        {
            // Cache is current — but the app may carry files the bundle didn't
            // have (added by an earlier sync), so never delete here.
            return;
        }

        // A fresh, uniquely named temp folder is needed because this ExtractToDirectory overload
        // fails when a file already exists.
        var temp = Path.Combine(Path.GetTempPath(), "xacct-shell-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            ZipFile.ExtractToDirectory(zipPath, temp);

            // The bundle may be older than the synced build it overwrites: let the next sync fetch it again.
            File.Delete(Path.Combine(cacheRoot, "build.txt"));
            // Only listed files are copied: extra entries in the zip are ignored, and files the
            // zip lacks keep their cached copies.
            foreach (var rel in ShellFiles)
            {
                var from = Path.Combine(temp, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(from))
                {
                    continue;
                }

                var to = Path.Combine(cacheRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(from, to, true);
            }

            // Written last, so an interrupted copy is redone on the next launch.
            File.WriteAllText(cachedStamp, stamp);
        }
        finally
        {
            try
            {
                Directory.Delete(temp, true);
            }
            catch
            {
                // Leftover temp is harmless.
            }
        }
    }

    /// <summary>
    /// Checks run in order: network paths, unescaping, forbidden characters, root containment,
    /// existing file, then the route fallback. For example "/api/ledger" passes, "/%2e%2e/x"
    /// unescapes to "/../x" and is blocked, and "/tasks" serves index.html.
    /// </summary>
    private static ShellHit MapShell(string absolutePath, string root)
    {
        var path = absolutePath ?? "/";
        // Checked before unescaping, so API and download paths always reach the server.
        if (IsNetworkPath(path))
        {
            return ShellHit.Pass();
        }

        try
        {
            // Unescaping first lets the checks below catch encoded dots, backslashes or colons.
            path = Uri.UnescapeDataString(path);
        }
        catch
        {
            return ShellHit.Block();
        }

        if (path.Contains("..", StringComparison.Ordinal) ||
            path.Contains('\\') ||
            path.Contains(':'))
        {
            return ShellHit.Block();
        }

        // After resolving to a full path, the candidate must still lie under the root, which backs
        // up the string checks.
        var full = Path.GetFullPath(root);
        var rel = path.TrimStart('/');
        if (rel.Length == 0)
        {
            // The site root "/" maps to index.html.
            return ShellHit.ForFile(Path.Combine(full, "index.html"), "text/html; charset=utf-8");
        }

        var candidate = Path.GetFullPath(Path.Combine(full, rel.Replace('/', Path.DirectorySeparatorChar)));
        var safe = full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!candidate.StartsWith(safe, StringComparison.OrdinalIgnoreCase) &&
            !candidate.Equals(full, StringComparison.OrdinalIgnoreCase))
        {
            return ShellHit.Block();
        }

        if (File.Exists(candidate))
        {
            return ShellHit.ForFile(candidate, Mime(candidate));
        }

        // Extensionless route → shell index (/, /tasks, …).
        if (Path.GetFileName(rel).Contains('.'))
        {
            // A missing file with an extension, such as "/img/logo.png", is fetched from the
            // network.
            return ShellHit.Pass();
        }

        // An extensionless route such as "/tasks" gets the shell's index page, or goes to the
        // network if no index exists yet.
        var indexFile = Path.Combine(full, "index.html");
        return File.Exists(indexFile)
            ? ShellHit.ForFile(indexFile, "text/html; charset=utf-8")
            : ShellHit.Pass();
    }

    /// <summary>
    /// Matches "/api" and "/download" exactly or with a following segment, ignoring case; "/apis"
    /// does not match.
    /// </summary>
    private static bool IsNetworkPath(string path)
    {
        return path.Equals("/api", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) ||
               path.Equals("/download", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/download/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Content type comes from the extension alone, and unknown extensions get a generic binary
    /// type.
    /// </summary>
    private static string Mime(string file)
    {
        return Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".json" => "application/json; charset=utf-8",
            ".webmanifest" => "application/manifest+json",
            _ => "application/octet-stream"
        };
    }
}

/// <summary>
/// Result of path mapping; Path and Mime are empty unless Kind is File.
/// </summary>
internal readonly struct ShellHit
{
    public ShellMap Kind { get; }
    public string Path { get; }
    public string Mime { get; }

    private ShellHit(ShellMap kind, string path, string mime)
    {
        Kind = kind;
        Path = path;
        Mime = mime;
    }

    public static ShellHit Pass() => new(ShellMap.Pass, "", "");
    public static ShellHit Block() => new(ShellMap.Block, "", "");
    public static ShellHit ForFile(string path, string mime) => new(ShellMap.File, path, mime);
}

/// <summary>
/// Ensure awaits creation of the browser core with a chosen environment, and Core stays null until
/// that completes.
/// </summary>
internal sealed class WebView2Host : WebView2
{
    public async Task Ensure(CoreWebView2Environment env)
    {
        await EnsureCoreWebView2Async(env);
    }

    public CoreWebView2 Core => CoreWebView2;
}

/// <summary>
/// Pass sends the request to the network, Block answers with a local 404, and File serves the
/// cached file.
/// </summary>
internal enum ShellMap
{
    Pass,
    Block,
    File
}
