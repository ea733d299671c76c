// Stand-in for the Microsoft.Web.WebView2 package's WinForms control: a read-only text view that
// shows what the stand-in CoreWebView2 (Core.cs) was answered, in place of a rendered page.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : TextBox
{
    public WebView2()
    {
        Multiline = true;
        ReadOnly = true;
        ScrollBars = ScrollBars.Both;
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        // Completes at once; real initialization is asynchronous.
        CoreWebView2 = new CoreWebView2(environment, text => Text = text);
        return Task.CompletedTask;
    }
}
