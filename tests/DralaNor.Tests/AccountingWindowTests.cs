/*
 * Runs the real AccountingWindow and checks how it unpacks its bundled shell, answers web resource
 * requests, hands new-window links to the system browser, falls back to a help panel, and updates
 * the shell from an AccountingServer build. Each test instance owns a fresh temp data folder and
 * sets process-wide environment variables, which is why parallel tests are turned off. Serve must
 * be called before Open for a window to use that server. The tests drive the window on the calling
 * thread by pumping Application.DoEvents until the server's log shows the awaited request.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DralaNor;

// Each test starts the real AccountingWindow under Xvfb, with LocalApplicationData moved to a
// temp folder, and drives the WebView2 stand-in as the runtime would.
public sealed class AccountingWindowTests : IDisposable
{
    /// <summary>
    /// Origin that the window's resource handler answers for; the last loop of
    /// ShellRequestsAreAnsweredFromTheCacheByItsRules checks that any other host gets no response.
    /// </summary>
    private const string Host = "https://accounting.drasavo.example";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "dralanor-" + Guid.NewGuid().ToString("N"));
    private readonly List<Form> _windows = new();

    public AccountingWindowTests()
    {
        // These variables are process-wide. On Mono, LocalApplicationData follows XDG_DATA_HOME,
        // which puts the window's shell folder under _data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // The window takes its server origin from DRALANOR_SERVER, as Serve shows by changing it;
        // tests that start no server leave it at port 1 on loopback.
        Environment.SetEnvironmentVariable("DRALANOR_SERVER", "http://127.0.0.1:1");
    }

    private string Shell => Path.Combine(_data, "Drasavo", "Accounting", "shell");

    /// <summary>
    /// These are the files expected both in the bundle and in a served build. manifest.webmanifest
    /// is last and is taken as the sign that a download has finished.
    /// </summary>
    private static readonly string[] ShellFiles =
        { "index.html", "css/account.css", "js/engine.js", "js/app.js", "sw.js", "manifest.webmanifest" };

    [Fact]
    public void StartAnswersTheStartUrlWithTheBundledShell()
    {
        var web = Web(Open());

        Assert.Contains("200 OK\r\nContent-Type: text/html; charset=utf-8", web.Text);
        Assert.Contains("<title>DralaNor</title>", web.Text);
        // bundled.txt stamps the unpacked bundle; other tests overwrite it to force a new unpack.
        Assert.True(File.Exists(Path.Combine(Shell, "bundled.txt")));
        Assert.All(ShellFiles, rel => Assert.True(File.Exists(Path.Combine(Shell, rel))));
    }

    [Fact]
    public void BundledShellIsUnpackedOnlyForANewStampAndNothingIsDeleted()
    {
        Open().Close();
        var index = Path.Combine(Shell, "index.html");
        var bundled = File.ReadAllText(index);
        File.WriteAllText(index, "synced");
        File.WriteAllText(Path.Combine(Shell, "js", "extra.js"), "extra");

        // Same stamp, so the edited index.html is kept.
        Open().Close();
        Assert.Equal("synced", File.ReadAllText(index));

        // A stamp unlike the bundle's makes the next open unpack again: the bundled index comes
        // back, but extra.js, which is not in the bundle, is left in place.
        File.WriteAllText(Path.Combine(Shell, "bundled.txt"), "older");
        Open().Close();
        Assert.Equal(bundled, File.ReadAllText(index));
        Assert.Equal("extra", File.ReadAllText(Path.Combine(Shell, "js", "extra.js")));
    }

    [Fact]
    public void ShellRequestsAreAnsweredFromTheCacheByItsRules()
    {
        var web = Web(Open());
        var core = web.CoreWebView2;

        // An app route that matches no shell file still gets the shell's index page.
        core.Navigate(Host + "/tasks/today");
        Assert.Contains("200 OK", web.Text);
        Assert.Contains("<title>DralaNor</title>", web.Text);

        core.Navigate(Host + "/css/account.css");
        Assert.StartsWith("200 OK\r\nContent-Type: text/css; charset=utf-8\r\nCache-Control: no-store\r\n", web.Text);
        Assert.Contains(File.ReadAllText(Path.Combine(Shell, "css", "account.css")).Trim(), web.Text);

        // The build check, a download and a file the shell lacks all get no Response, so the
        // runtime would fetch them itself.
        foreach (var path in new[] { "/api/app-build", "/download/setup.exe", "/img/logo.png" })
        {
            core.Navigate(Host + path);
            Assert.Contains("left to the network", web.Text);
        }

        // Encoded ../, backslash and drive-letter paths must get a 404 and not be read from
        // outside the shell or left to the network.
        foreach (var path in new[] { "/js/..%2f..%2fsecret.txt", "/css%5caccount.css", "/c%3a/secret" })
        {
            core.Navigate(Host + path);
            Assert.StartsWith("404 Not Found\r\nContent-Type: text/plain", web.Text);
        }

        foreach (var request in new[]
                 {
                     new CoreWebView2WebResourceRequest(Host + "/", "POST"),
                     new CoreWebView2WebResourceRequest("https://other.example/index.html", "GET")
                 })
        {
            var args = new CoreWebView2WebResourceRequestedEventArgs(request);
            Raise(core, nameof(CoreWebView2.WebResourceRequested), args);
            Assert.Null(args.Response);
        }
    }

    [Fact]
    public void NewWindowLinksGoOnlyToTheSystemBrowser()
    {
        var core = Web(Open()).CoreWebView2;

        // Reaching Process.Start shows here as Mono's Win32Exception: it can't shell-execute a URL.
        var link = new CoreWebView2NewWindowRequestedEventArgs("https://example.com/help");
        Assert.IsType<Win32Exception>(Record.Exception(() => Raise(core, nameof(CoreWebView2.NewWindowRequested), link)));
        Assert.True(link.Handled);

        var mail = new CoreWebView2NewWindowRequestedEventArgs("mailto:help@example.com");
        // No exception means the mailto link never reached Process.Start. It is still marked
        // handled, so no new window opens.
        Assert.Null(Record.Exception(() => Raise(core, nameof(CoreWebView2.NewWindowRequested), mail)));
        Assert.True(mail.Handled);
    }

    [Fact]
    public void FailedStartShowsTheWebView2HelpPanel()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Shell)!);
        // A file sitting where the shell folder should be makes the window's start fail.
        File.WriteAllText(Shell, "not a folder");

        var window = Open();

        Assert.Empty(window.Controls.OfType<WebView2>());
        var panel = window.Controls.OfType<Panel>().Single();
        Assert.StartsWith("DralaNor needs the Microsoft Edge WebView2 runtime.", panel.Controls.OfType<Label>().Single().Text);
        var button = panel.Controls.OfType<Button>().Single();
        Assert.Equal("Download WebView2", button.Text);
        Assert.IsType<Win32Exception>(Record.Exception(button.PerformClick));
    }

    [Fact]
    public void ANewBuildReplacesTheShellAndTheSameBuildDownloadsNothing()
    {
        // The server is started before Open so that the window picks up its address.
        using var server = Serve(ServedBuild2(), out var log);
        Open();
        PumpUntilLogged(log, "GET /manifest.webmanifest 200");

        // build.txt holds the same hash that /api/app-build answers.
        Assert.Equal(server.Build(), File.ReadAllText(Path.Combine(Shell, "build.txt")));
        Assert.All(ShellFiles, rel => Assert.Equal("build 2: " + rel, File.ReadAllText(Path.Combine(Shell, rel))));
        Assert.False(Directory.Exists(Path.Combine(Shell, "incoming")));

        var app = Path.Combine(Shell, "js", "app.js");
        File.WriteAllText(app, "local");
        var before = log.ToString();
        Open();
        PumpUntilLogged(log, before + "GET /api/app-build 200");
        // This is an exact match: after the build check the window requested nothing more.
        Assert.Equal(before + "GET /api/app-build 200" + Environment.NewLine, log.ToString());
        Assert.Equal("local", File.ReadAllText(app));

        // A new bundle overwrites the synced files, so the same build comes in again.
        File.WriteAllText(Path.Combine(Shell, "bundled.txt"), "older");
        before = log.ToString();
        Open();
        PumpUntilLogged(log, before + "GET /api/app-build 200" + Environment.NewLine + "GET /index.html 200");
        Assert.Equal("build 2: index.html", File.ReadAllText(Path.Combine(Shell, "index.html")));
    }

    [Fact]
    public void ABuildWithAnEmptyOrMissingFileLeavesTheShellAsItWas()
    {
        var served = ServedBuild2();
        File.WriteAllText(Path.Combine(served, "css", "account.css"), "");
        // This window is opened before Serve, so it only unpacks the bundle.
        Open().Close();
        // A stamp unlike the server's hash makes each later open try to update.
        File.WriteAllText(Path.Combine(Shell, "build.txt"), "build 1");

        using var server = Serve(served, out var log);
        // On the first pass account.css comes back empty with 200. On the second it has been
        // deleted, so the server answers 404. Either way the shell must stay as it was.
        foreach (var line in new[] { "GET /css/account.css 200", "GET /css/account.css 404" })
        {
            Open();
            // This is read before pumping, while the download has not yet run.
            var bundled = File.ReadAllText(Path.Combine(Shell, "index.html"));
            PumpUntilLogged(log, line);

            Assert.Equal("build 1", File.ReadAllText(Path.Combine(Shell, "build.txt")));
            Assert.Equal(bundled, File.ReadAllText(Path.Combine(Shell, "index.html")));
            // File.Delete does not throw for a missing file, so deleting again on the second pass
            // does no harm.
            File.Delete(Path.Combine(served, "css", "account.css"));
        }
    }

    private AccountingWindow Open()
    {
        var window = new AccountingWindow();
        _windows.Add(window);
        // Show raises Load, and one DoEvents pass lets the window's queued start work run before
        // the test reads its controls.
        window.Show();
        Application.DoEvents();
        return window;
    }

    private static WebView2 Web(Form window)
    {
        return window.Controls.OfType<WebView2>().Single();
    }

    // What the runtime does when it raises one of CoreWebView2's events.
    private static void Raise<T>(CoreWebView2 core, string name, T args)
    {
        // A field-like event keeps its handlers in a private field of the same name. Invoking that
        // delegate calls the window's handlers directly, and it throws if none are attached.
        var field = typeof(CoreWebView2).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        ((EventHandler<T>)field.GetValue(core)!)(core, args);
    }

    private string ServedBuild2()
    {
        var served = Path.Combine(_data, "served");
        foreach (var rel in ShellFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(served, rel))!);
            File.WriteAllText(Path.Combine(served, rel), "build 2: " + rel);
        }

        return served;
    }

    private static AccountingServer Serve(string folder, out StringWriter log)
    {
        // Binding to port 0 lets the OS pick a free port. The probe is then stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        log = new StringWriter();
        var origin = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("DRALANOR_SERVER", origin);
        return new AccountingServer(folder, origin + "/", log);
    }

    private static void Pump(Func<bool> done)
    {
        // Pump stops after 20 seconds without failing; PumpUntilLogged's assertion reports the
        // timeout.
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Waits for the server to log a line, then lets the window finish what it does with the answer.
    private static void PumpUntilLogged(StringWriter log, string line)
    {
        Pump(() => log.ToString().Contains(line));
        // The server logs a request before writing the body, so half a second more of pumping lets
        // the window receive and store the answer.
        var settle = DateTime.UtcNow.AddMilliseconds(500);
        Pump(() => DateTime.UtcNow > settle);
        Assert.Contains(line, log.ToString());
    }

    public void Dispose()
    {
        // Every window a test opened is disposed, then the whole temp folder is removed, including
        // the shell and any served build.
        _windows.ForEach(w => w.Dispose());
        Directory.Delete(_data, true);
    }
}
