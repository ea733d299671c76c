// Stand-in for the Microsoft.Web.WebView2 package's Core namespace, for machines where the Edge
// WebView2 runtime (a whole browser) can't run. Only what DralaNor calls: Navigate raises
// WebResourceRequested as the runtime does and shows what came back as text; it fetches nothing,
// renders nothing and runs no script.
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext
{
    All
}

public enum CoreWebView2WebResourceRequestSourceKinds
{
    All
}

public sealed class CoreWebView2Environment
{
    /// <summary>
    /// The runtime's CreateAsync locates the Edge runtime and uses these folders and options. This
    /// stub ignores all three arguments and completes at once with a new environment.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, object? options)
    {
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
        return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
    }
}

public sealed class CoreWebView2Settings
{
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public sealed class CoreWebView2WebResourceRequest
{
    public CoreWebView2WebResourceRequest(string uri, string method)
    {
        Uri = uri;
        Method = method;
    }

    public string Uri { get; }
    public string Method { get; }
}

public sealed class CoreWebView2WebResourceResponse
{
    internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
        Content = content;
        StatusCode = statusCode;
        ReasonPhrase = reasonPhrase;
        Headers = headers;
    }

    public Stream Content { get; }
    public int StatusCode { get; }
    public string ReasonPhrase { get; }
    public string Headers { get; }
}

public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
    {
        Request = request;
    }

    public CoreWebView2WebResourceRequest Request { get; }
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public CoreWebView2NewWindowRequestedEventArgs(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    private readonly List<Regex> _filters = new();
    private readonly Action<string> _show;

    internal CoreWebView2(CoreWebView2Environment environment, Action<string> show)
    {
        Environment = environment;
        _show = show;
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();

    // Raised by the runtime when a page opens a window; this stand-in has no page.
#pragma warning disable CS0067
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

    public void AddWebResourceRequestedFilter(
        string uri,
        CoreWebView2WebResourceContext resourceContext,
        CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
    {
        // The context and source-kind arguments are ignored here, while the runtime also filters
        // by them.
        _filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase));
    }

    public void Navigate(string uri)
    {
        var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, "GET"));
        if (_filters.Exists(f => f.IsMatch(uri)))
        {
            WebResourceRequested?.Invoke(this, args);
        }

        var response = args.Response;
        if (response is null)
        {
            _show($"GET {uri} was left to the network (this stand-in fetches nothing).");
            return;
        }

        using var reader = new StreamReader(response.Content);
        _show($"{response.StatusCode} {response.ReasonPhrase}\r\n{response.Headers}\r\n{reader.ReadToEnd()}");
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        // Nothing is run here: every script yields the string "null", whereas the runtime
        // evaluates it and returns its result as JSON.
        return Task.FromResult("null");
    }
}
