// Stand-in for the WebView2 package's Microsoft.Web.WebView2.WinForms, not a browser: only what
// Tela.cs uses. It paints the page's text on its background.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    string texto = "";

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        // Once the window is gone, the page's late lines are dropped.
        CoreWebView2 = new CoreWebView2(acao =>
        {
            try { BeginInvoke(acao); } catch (InvalidOperationException) { }
        }, novo =>
        {
            texto = novo;
            Invalidate();
        });
        return Task.FromResult(0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        TextRenderer.DrawText(e.Graphics, texto, Font, ClientRectangle, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
    }
}
