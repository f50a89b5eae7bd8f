/*
 * A borderless WinForms window that copies another window's bounds, frame thickness, frame style
 * bits and corner preference, then shows a WebView2 page and reports install progress to it. When
 * the window is shown, it is placed right behind that other window without taking focus. When the
 * page posts "pronta", an Instalacao is started. Each of its callbacks arrives on a timer thread
 * and is posted to the UI thread through NaTela. A null result sends 100 and closes the window
 * shortly after. A failure sets Codigo to 1 and offers to open the app's site.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Instalando;

public sealed class Tela : Form
{
    const string Host = "espelho.instalacao";

    const string SiteDoApp = "https://site-do-app.example";

    /// <summary>
    /// The overlapped-window frame bits: caption, system menu, thick frame, and the minimize and
    /// maximize boxes.
    /// </summary>
    const int Moldura = 0x00CF0000;

    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    const uint SWP_SHOWWINDOW = 0x0040;

    readonly Opcoes opcoes;

    readonly Molde molde;

    readonly WebView2 web = new WebView2();

    Instalacao? instalacao;

    bool pronta;

    int enviado = -1;

    bool semPagina;

    bool noTopo;

    /// <summary>
    /// Stays 0 unless a failure path sets it to 1.
    /// </summary>
    public int Codigo { get; private set; }

    public Tela(Opcoes opcoes)
    {
        this.opcoes = opcoes;
        molde = Molde.Da(opcoes.Janela);

        Text = "Espelho Mágico";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ShowInTaskbar = true;
        BackColor = Program.Fundo;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Bounds = molde.Janela;

        web.DefaultBackgroundColor = Program.Fundo;
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Keeps every non-frame bit of the base style and takes only the frame bits from the
            // copied window. The fallback Molde contributes just the minimize box.
            cp.Style = (cp.Style & ~Moldura) | (molde.Estilo & Moldura);
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // A copied preference of 0 is not applied, so the system's default corners stay.
        int canto = molde.Canto;
        if (canto != 0)
        {
            Native.DwmSetWindowAttribute(Handle, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref canto, 4);
        }

        int noEscuro = 1;
        Native.DwmSetWindowAttribute(Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref noEscuro, 4);
    }

    protected override void WndProc(ref Message mensagem)
    {
        // Returning 0 after insetting the proposed rectangle by the copied border makes the client
        // area start where the other window's client area starts. The frame keeps the same
        // thickness with no native caption drawn.
        if (mensagem.Msg == Native.WM_NCCALCSIZE)
        {
            Native.Rect area = Marshal.PtrToStructure<Native.Rect>(mensagem.LParam);
            area.Left += molde.Borda.Left;
            area.Top += molde.Borda.Top;
            area.Right -= molde.Borda.Right;
            area.Bottom -= molde.Borda.Bottom;
            Marshal.StructureToPtr(area, mensagem.LParam, false);
            mensagem.Result = IntPtr.Zero;
            return;
        }

        base.WndProc(ref mensagem);
    }

    protected override bool ShowWithoutActivation => true;

    protected override void SetVisibleCore(bool visivel)
    {
        // Only a live target window is anchored to; otherwise the form shows at its Bounds like
        // any window.
        bool ancorar = visivel && opcoes.Janela != IntPtr.Zero && Native.IsWindow(opcoes.Janela);

        if (ancorar)
        {
            // SetWindowPos needs a real handle, so the handle is created before the base show
            // would create it.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }

            Native.SetWindowPos(Handle, opcoes.Janela, Left, Top, Width, Height, Native.SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        base.SetVisibleCore(visivel);

        if (ancorar)
        {
            // Repeated after the base show so the order behind the target window holds once the
            // form is visible.
            Native.SetWindowPos(Handle, opcoes.Janela, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        try
        {
            // The flag disables native occlusion tracking, so the page is not treated as hidden
            // while other windows cover this one.
            CoreWebView2Environment ambiente = await CoreWebView2Environment.CreateAsync(
                null,
                System.IO.Path.Combine(Program.PastaDoPrograma, "webview"),
                new CoreWebView2EnvironmentOptions("--disable-features=CalculateNativeWinOcclusion"));

            await web.EnsureCoreWebView2Async(ambiente);

            CoreWebView2 fonte = web.CoreWebView2;

            CoreWebView2Settings ajustes = fonte.Settings;
            ajustes.AreDefaultContextMenusEnabled = false;
            ajustes.AreDevToolsEnabled = false;
            ajustes.AreBrowserAcceleratorKeysEnabled = false;
            ajustes.IsZoomControlEnabled = false;
            ajustes.IsPinchZoomEnabled = false;
            ajustes.IsStatusBarEnabled = false;
            ajustes.IsSwipeNavigationEnabled = false;
            // Any exception from this setting is ignored, and the page still loads without it.
            try { ajustes.IsNonClientRegionSupportEnabled = true; } catch (Exception) { }

            if (opcoes.Tela != null)
            {
                fonte.SetVirtualHostNameToFolderMapping(Host, opcoes.Tela, CoreWebView2HostResourceAccessKind.Allow);
            }

            fonte.WebMessageReceived += (_, mensagem) =>
            {
                // Only the JSON string "pronta" starts the watch; every other message is ignored.
                if (mensagem.WebMessageAsJson == "\"pronta\"")
                {
                    Pronta();
                }
            };

            fonte.NavigationCompleted += (_, navegacao) =>
            {
                if (navegacao.IsSuccess)
                {
                    // Enviar starts with enviado at -1, so this 0 reaches the page.
                    Enviar(0);
                }
                else
                {
                    Falhar("a página não abriu (" + navegacao.WebErrorStatus + ")", "warn");
                }
            };

            fonte.ProcessFailed += (_, falha) => Falhar("o WebView2 caiu (" + falha.ProcessFailedKind + ")", "warn");

            fonte.Navigate(opcoes.Url);
        }
        catch (Exception erro)
        {
            Falhar(erro.Message, "warn");
        }
    }

    void Pronta()
    {
        // A second "pronta", for example after a reload, must not start a second Instalacao.
        if (pronta)
        {
            return;
        }

        instalacao = new Instalacao(opcoes, percent => NaTela(() => Enviar(percent)), () => NaTela(FicarNaFrente), falha => NaTela(() => Concluir(falha)));
        pronta = true;

        IntPtr logo = Native.LogoAcimaDe(opcoes.Janela);
        if (logo != Handle)
        {
            Native.SetWindowPos(Handle, logo, 0, 0, 0, 0,
                Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }

        // Only when the target window held the foreground does this window try to take it. If
        // Windows refuses, it falls back to topmost, and noTopo records that.
        if (Native.GetForegroundWindow() == opcoes.Janela)
        {
            Native.SetForegroundWindow(Handle);

            if (Native.GetForegroundWindow() != Handle)
            {
                noTopo = true;
                Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
            }
        }

        Program.Responder("pronto");
        Program.Registrar(noTopo ? "na frente (sempre no topo: não deu para ficar ativa), acompanhando a instalação" : "na frente, acompanhando a instalação", "info");
        // Started last, since its timer fires at once and its callbacks need instalacao, pronta
        // and noTopo already set.
        instalacao.Comecar();
    }

    void NaTela(Action acao)
    {
        // Calls made before the handle exists or after disposal are dropped. The exception covers
        // a handle that goes away between the check and BeginInvoke.
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(acao); } catch (InvalidOperationException) { }
    }

    void FicarNaFrente()
    {
        // Runs when the installer is first seen, and only acts if this window is topmost already
        // or holds the foreground.
        if (!noTopo && Native.GetForegroundWindow() != Handle)
        {
            return;
        }

        Native.SetWindowPos(Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        // -1 lets any process take the foreground, so the installer's own windows can come forward
        // over this one.
        Native.AllowSetForegroundWindow(-1);
    }

    void Enviar(int percent)
    {
        // Instalacao reports every 250 ms, but the page only gets a message when the rounded
        // percent changes. After one failed post, nothing more is sent.
        if (percent == enviado || semPagina)
        {
            return;
        }
        enviado = percent;

        try
        {
            // For percent 42 this posts {"state":"installing","version":"<Versao>","percent":42}.
            web.CoreWebView2?.PostWebMessageAsJson($"{{\"state\":\"installing\",\"version\":\"{opcoes.Versao}\",\"percent\":{percent}}}");
        }
        catch (Exception erro)
        {
            semPagina = true;
            Falhar("a página parou de receber o progresso (" + erro.Message + ")", "warn");
        }
    }

    void Concluir(string? falha)
    {
        // A non-null reason is Instalacao's failure message; null means the new app's window
        // appeared.
        if (falha != null)
        {
            NaoTerminou(falha);
            return;
        }

        Enviar(100);

        // The window stays 400 ms after 100 is posted. The timer stops on its first tick, so it
        // closes the form once.
        System.Windows.Forms.Timer passado = new System.Windows.Forms.Timer { Interval = 400 };
        passado.Tick += (_, __) =>
        {
            passado.Stop();
            Hide();
            Close();
        };
        passado.Start();
    }

    void NaoTerminou(string motivo)
    {
        Program.Registrar(motivo, "error");
        // Set before the modal box, so the exit code holds however the box is answered.
        Codigo = 1;

        if (MessageBox.Show(
                this,
                "A atualização do Espelho Mágico não terminou.\n\nBaixe o app de novo em site-do-app.example. Quer abrir o site agora?",
                "Espelho Mágico",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning)
            == DialogResult.Yes)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SiteDoApp) { UseShellExecute = true });
            }
            catch (Exception erro)
            {
                Program.Registrar("o site não abriu (" + erro.Message + ")", "warn");
            }
        }

        Hide();
        Close();
    }

    public void Falhar(string motivo, string nivel = "warn")
    {
        Program.Registrar(motivo, nivel);

        // Once the page is ready, failures here are only logged and the window stays up.
        // Instalacao's own end goes through Concluir instead.
        if (pronta)
        {
            return;
        }

        // Before ready, the caller gets the "erro" reply instead of "pronto", and the form closes
        // with Codigo 1.
        Program.Responder("erro " + motivo);
        Codigo = 1;
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops the watch so no more progress or end callbacks are posted to a closed form.
        instalacao?.Parar();
        base.OnFormClosed(e);
    }

    struct Molde
    {
        public Rectangle Janela;

        public Padding Borda;

        public int Estilo;

        public int Canto;

        public static Molde Da(IntPtr janela)
        {
            // All four calls must succeed; otherwise a default centered window is used.
            if (janela != IntPtr.Zero && Native.IsWindow(janela) && Native.GetWindowRect(janela, out Native.Rect todo) && Native.GetClientRect(janela, out Native.Rect cliente))
            {
                Native.Ponto baixo = new Native.Ponto();
                Native.ClientToScreen(janela, ref baixo);

                // Borda is how far the client area sits inside the window rectangle. For a window
                // from x 100 to 900 whose client origin is at x 108 and width 784, Left is 8 and
                // Right is 900 - 108 - 784 = 8.
                return new Molde
                {
                    Janela = todo.ToRectangle(),
                    Borda = new Padding(baixo.X - todo.Left, baixo.Y - todo.Top, todo.Right - baixo.X - cliente.Right, todo.Bottom - baixo.Y - cliente.Bottom),
                    Estilo = Native.GetWindowLong(janela, Native.GWL_STYLE),
                    Canto = Native.DwmGetWindowAttribute(janela, Native.DWMWA_WINDOW_CORNER_PREFERENCE, out int canto, 4) == 0 ? canto : 0
                };
            }

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // At 144 DPI the scale is 1.5, giving a 480 by 720 window centered in the primary
            // working area.
            float escala = Native.GetDpiForSystem() / 96f;
            Size tamanho = new Size((int)Math.Round(320 * escala), (int)Math.Round(480 * escala));

            return new Molde
            {
                Janela = new Rectangle(area.Left + (area.Width - tamanho.Width) / 2, area.Top + (area.Height - tamanho.Height) / 2, tamanho.Width, tamanho.Height),
                Borda = new Padding(),
                Estilo = 0x00020000
            };
        }
    }
}
