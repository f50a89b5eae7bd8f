/*
 * Plays out installations in a fresh temporary folder for each test. It copies a sleeping program
 * under the app's, installer's and uninstaller's names, writes a data file and a window table
 * named by JANELAS, and drives Instalacao through its constructor callbacks. Those callbacks
 * collect percentages, flag the bring-to-front and complete fim with the end reason, null on
 * success. Instalar acts out the installer's steps with pauses between them. The last three tests
 * run the Instalando executable instead and read its stdout, stderr and exit code. Dispose stops
 * the installation, kills leftover processes and deletes the whole temporary tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Instalando;
using Xunit;

/// <summary>
/// Plays an installation with real processes, copies of /bin/sleep under the watched names, and
/// the window table of the Windows stand-in.
/// </summary>
public class InstalacaoTests : IDisposable
{
    /// <summary>
    /// A random folder with an "app" folder inside. The installer copy, the window table and
    /// index.html go in its parent, so Dispose removes them all by deleting that parent.
    /// </summary>
    readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "app")).FullName;

    readonly string app;

    readonly string instalador;

    readonly string desinstalador;

    readonly string dados;

    readonly string tabela;

    readonly List<Process> processos = new();

    readonly List<int> percentuais = new();

    readonly ManualResetEventSlim naFrente = new();

    readonly TaskCompletionSource<string?> fim = new();

    readonly Instalacao instalacao;

    public InstalacaoTests()
    {
        tabela = Path.Combine(pasta, "..", "janelas.txt");
        Environment.SetEnvironmentVariable("JANELAS", tabela);
        app = Copia("AppDoTeste.exe");
        // The "../" puts the installer outside the app folder.
        instalador = Copia("../InstaladorDoTeste.exe");
        desinstalador = Copia("unins000.exe");
        dados = Path.Combine(pasta, "dados.bin");
        // The old data is 50000 bytes; Instalar replaces it with 200000.
        File.WriteAllBytes(dados, new byte[50000]);
        // No --janela is given, so Janela stays IntPtr.Zero. The ! holds because all four required
        // options are present.
        Opcoes opcoes = Opcoes.Ler(new[] { "--url", "about:blank", "--versao", "2.0", "--app", app, "--instalador", instalador })!;
        // TrySetResult keeps a second end report from throwing.
        instalacao = new Instalacao(opcoes, percentuais.Add, naFrente.Set, motivo => fim.TrySetResult(motivo));
    }

    string Copia(string nome)
    {
        string destino = Path.GetFullPath(Path.Combine(pasta, nome));
        // Overwriting lets Instalar put the app back after deleting it.
        File.Copy("/bin/sleep", destino, true);
        return destino;
    }

    Process Rodar(string exe)
    {
        // sleep 60 outlasts every test, so only Matar or Dispose ends these processes.
        Process processo = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
        processos.Add(processo);
        return processo;
    }

    static void Matar(Process processo)
    {
        processo.Kill();
        processo.WaitForExit();
    }

    /// <summary>
    /// What the app does on "pronto", and then the installer: the app ends, the installer runs the
    /// old version's uninstaller, writes the new version and starts it, and its window shows.
    /// </summary>
    void Instalar(Process antigo)
    {
        Matar(antigo);
        Process rodando = Rodar(instalador);
        // Each 600 ms pause keeps the steps apart in time.
        Thread.Sleep(600);
        Process desinstalando = Rodar(desinstalador);
        Thread.Sleep(600);
        File.Delete(app);
        File.Delete(dados);
        Matar(desinstalando);
        Thread.Sleep(600);
        File.WriteAllBytes(dados, new byte[200000]);
        Copia("AppDoTeste.exe");
        Thread.Sleep(600);
        Matar(rodando);
        Process novo = Rodar(app);
        Thread.Sleep(600);
        // Written last, so the new window appears in the table only after the new app is running.
        File.WriteAllText(tabela, "janela hwnd=5 pid=" + novo.Id + " titulo=App novo");
    }

    /// <summary>
    /// Instalando.exe as the README starts it: ./run, with the stand-ins, under Xvfb.
    /// </summary>
    static Process Instalando(string argumentos) => Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run"), "instalando " + argumentos)
    {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8,
    })!;

    static string? Linha(Process processo)
    {
        // Waits at most 30 s. Result is null once stdout has ended.
        Task<string> linha = processo.StandardOutput.ReadLineAsync();
        Assert.True(linha.Wait(30000));
        return linha.Result;
    }

    public void Dispose()
    {
        instalacao.Parar();
        foreach (Process processo in processos.Where(p => !p.HasExited))
        {
            Matar(processo);
        }

        // Deletes the parent folder, which also removes the installer copy, the window table and
        // index.html.
        Directory.Delete(Path.Combine(pasta, ".."), true);
    }

    [Fact]
    public void InstalacaoInteiraSobeAteAJanelaNova()
    {
        Process antigo = Rodar(app);
        instalacao.Comecar();
        // Lets Instalacao start before the old app is killed.
        Thread.Sleep(600);

        Instalar(antigo);

        Assert.True(fim.Task.Wait(5000));
        Assert.Null(fim.Task.Result);
        Assert.True(naFrente.IsSet);
        // The percentages never go down: the list equals its own sorted copy.
        Assert.Equal(percentuais.OrderBy(p => p), percentuais);
        Assert.Equal(0, percentuais.First());
        Assert.Contains(15, percentuais);
        Assert.Equal(95, percentuais.Last());
    }

    [Fact]
    public void InstaladorQueSaiSemEscreverOAppAcabaComMotivo()
    {
        instalacao.Comecar();
        // No old app is running here. The installer is killed after the front is reached, without
        // replacing the app or data files.
        Process rodando = Rodar(instalador);
        Assert.True(naFrente.Wait(5000));

        Matar(rodando);

        Assert.True(fim.Task.Wait(5000));
        Assert.Equal("o instalador fechou sem instalar o app novo", fim.Task.Result);
    }

    [Fact]
    public void TelaAcompanhaAInstalacaoAteOCem()
    {
        // The page posts 'pronta' and logs each percent it receives. The test expects "página:
        // 100" on Instalando's stderr.
        File.WriteAllText(Path.Combine(pasta, "..", "index.html"),
            "<meta charset=\"utf-8\"><script>chrome.webview.addEventListener('message', e => console.log('página: ' + e.data.percent)); chrome.webview.postMessage('pronta');</script>");
        Process antigo = Rodar(app);
        // Gives window 4 the front and a 400 by 600 area at 100,100. --janela 4 names this window.
        File.WriteAllText(tabela, "janela hwnd=4 pid=" + antigo.Id + " frente=1 ret=100,100,500,700 titulo=App");
        Process tela = Instalando("--janela 4 --url https://espelho.instalacao/index.html --tela " + Path.Combine(pasta, "..") + " --versao 2.0 --app " + app + " --instalador " + instalador);

        // Instalando writes "pronto" before the test plays the installer.
        Assert.Equal("pronto", Linha(tela));
        Instalar(antigo);

        Assert.True(tela.WaitForExit(30000));
        Assert.Equal(0, tela.ExitCode);
        Assert.Contains("página: 100", tela.StandardError.ReadToEnd());
    }

    [Fact]
    public void PaginaQueNaoAbreDaErro()
    {
        // nada.html does not exist in pasta, so the page fails: Instalando answers "erro" and
        // exits with 1.
        Process tela = Instalando("--url https://espelho.instalacao/nada.html --tela " + pasta + " --versao 2.0 --app " + app + " --instalador " + instalador);

        Assert.Equal("erro a página não abriu (CannotConnect)", Linha(tela));
        Assert.True(tela.WaitForExit(30000));
        Assert.Equal(1, tela.ExitCode);
    }

    /// <summary>
    /// The first case lacks --instalador and the second has the unknown --outra. Opcoes.Ler returns
    /// null for both, so Main prints the usage line and returns 2.
    /// </summary>
    [Theory]
    [InlineData("--url x --versao 2 --app a.exe")]
    [InlineData("--url x --versao 2 --app a.exe --instalador b.exe --outra y")]
    public void OpcaoQueFaltaOuNaoExisteSaiComDois(string argumentos)
    {
        Process processo = Instalando(argumentos);

        Assert.StartsWith("Uso: Instalando", processo.StandardError.ReadToEnd());
        Assert.True(processo.WaitForExit(20000));
        Assert.Equal(2, processo.ExitCode);
    }
}
