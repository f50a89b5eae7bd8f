// Stand-in for the WebView2 package's Microsoft.Web.WebView2.Core, not a browser: only what Tela.cs
// uses. Navigate hands the page to jsdom, run by node in ../pagina.js (WEBVIEW2_SCRIPT names it),
// and its events come back on the UI thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Allow }

public enum CoreWebView2WebErrorStatus { CannotConnect }

public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

public class CoreWebView2CustomSchemeRegistration
{
}

public class CoreWebView2EnvironmentOptions
{
    /// <summary>
    /// Every argument is ignored in this stub, whereas WebView2 applies them to the browser it
    /// starts.
    /// </summary>
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null, string? language = null, string? targetCompatibleBrowserVersion = null,
        bool allowSingleSignOnUsingOSPrimaryAccount = false, List<CoreWebView2CustomSchemeRegistration>? customSchemeRegistrations = null)
    {
    }
}

public class CoreWebView2Environment
{
    /// <summary>
    /// Returns a new environment at once and ignores the folders and options. WebView2 instead
    /// locates an installed runtime and fails when there is none.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }

    public bool AreDevToolsEnabled { get; set; }

    public bool AreBrowserAcceleratorKeysEnabled { get; set; }

    public bool IsZoomControlEnabled { get; set; }

    public bool IsPinchZoomEnabled { get; set; }

    public bool IsStatusBarEnabled { get; set; }

    public bool IsSwipeNavigationEnabled { get; set; }

    public bool IsNonClientRegionSupportEnabled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

    public string WebMessageAsJson { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool sucesso) => IsSuccess = sucesso;

    public bool IsSuccess { get; }

    /// <summary>
    /// Always CannotConnect in this stub, whatever went wrong. WebView2 reports the actual error.
    /// </summary>
    public CoreWebView2WebErrorStatus WebErrorStatus => CoreWebView2WebErrorStatus.CannotConnect;
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    /// <summary>
    /// Always BrowserProcessExited here. WebView2 reports which process failed and how.
    /// </summary>
    public CoreWebView2ProcessFailedKind ProcessFailedKind => CoreWebView2ProcessFailedKind.BrowserProcessExited;
}

public class CoreWebView2
{
    readonly Action<Action> naTela;

    readonly Action<string> mostrar;

    string host = "";

    string pasta = "";

    Process? node;

    bool aberta;

    internal CoreWebView2(Action<Action> naTela, Action<string> mostrar)
    {
        this.naTela = naTela;
        this.mostrar = mostrar;
    }

    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    /// <summary>
    /// accessKind is ignored in this stub.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        host = hostName;
        pasta = Path.GetFullPath(folderPath);
    }

    public void Navigate(string uri)
    {
        ProcessStartInfo inicio = new ProcessStartInfo("node", $"\"{Environment.GetEnvironmentVariable("WEBVIEW2_SCRIPT")}\" \"{uri}\" \"{host}\" \"{pasta}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        node = Process.Start(inicio)!;
        node.OutputDataReceived += (_, linha) => naTela(() => Receber(linha.Data));
        node.BeginOutputReadLine();
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        if (node == null || !aberta)
        {
            throw new InvalidOperationException("A página não está aberta.");
        }

        byte[] linha = new UTF8Encoding(false).GetBytes(webMessageAsJson + "\n");
        node.StandardInput.BaseStream.Write(linha, 0, linha.Length);
        node.StandardInput.BaseStream.Flush();
    }

    /// <summary>
    /// One line from pagina.js; null when it has ended, which fails the page if it was open.
    /// </summary>
    void Receber(string? linha)
    {
        string[] partes = (linha ?? "").Split(new[] { ' ' }, 2);
        switch (partes[0])
        {
            case "carregou":
            case "falhou":
                aberta = partes[0] == "carregou";
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(aberta));
                break;
            case "mensagem":
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(partes[1]));
                break;
            case "texto":
                mostrar(Regex.Unescape(partes[1].Substring(1, partes[1].Length - 2)));
                break;
            case "" when linha == null && aberta:
                aberta = false;
                ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());
                break;
        }
    }
}
