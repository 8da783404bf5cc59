// Stand-in for the WebView2 WinForms control (see Core.cs): a plain control in its background colour.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this, environment ?? new CoreWebView2Environment());
        return Task.CompletedTask;
    }
}
