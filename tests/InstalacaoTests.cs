using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "app")).FullName;

    readonly string app;

    readonly string instalador;

    readonly List<Process> processos = new();

    readonly List<int> percentuais = new();

    readonly ManualResetEventSlim naFrente = new();

    readonly TaskCompletionSource<string?> fim = new();

    readonly Instalacao instalacao;

    public InstalacaoTests()
    {
        Environment.SetEnvironmentVariable("JANELAS", Path.Combine(pasta, "..", "janelas.txt"));
        app = Copia("AppDoTeste.exe");
        instalador = Copia("../InstaladorDoTeste.exe");
        Opcoes opcoes = Opcoes.Ler(new[] { "--url", "about:blank", "--versao", "2.0", "--app", app, "--instalador", instalador })!;
        instalacao = new Instalacao(opcoes, percentuais.Add, naFrente.Set, motivo => fim.TrySetResult(motivo));
    }

    string Copia(string nome)
    {
        string destino = Path.GetFullPath(Path.Combine(pasta, nome));
        File.Copy("/bin/sleep", destino, true);
        return destino;
    }

    Process Rodar(string exe)
    {
        Process processo = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false })!;
        processos.Add(processo);
        return processo;
    }

    static void Matar(Process processo)
    {
        processo.Kill();
        processo.WaitForExit();
    }

    public void Dispose()
    {
        instalacao.Parar();
        foreach (Process processo in processos.Where(p => !p.HasExited))
        {
            Matar(processo);
        }

        Directory.Delete(Path.Combine(pasta, ".."), true);
    }

    [Fact]
    public void InstalacaoInteiraSobeAteAJanelaNova()
    {
        string desinstalador = Copia("unins000.exe");
        File.WriteAllBytes(Path.Combine(pasta, "dados.bin"), new byte[50000]);
        Process antigo = Rodar(app);
        instalacao.Comecar();
        Thread.Sleep(600);

        // What the app does on "pronto": it closes and starts the installer, which runs the old
        // version's uninstaller, writes the new version and starts it.
        Matar(antigo);
        Process rodando = Rodar(instalador);
        Assert.True(naFrente.Wait(5000));
        Process desinstalando = Rodar(desinstalador);
        Thread.Sleep(600);
        File.Delete(app);
        File.Delete(Path.Combine(pasta, "dados.bin"));
        Matar(desinstalando);
        Thread.Sleep(600);
        File.WriteAllBytes(Path.Combine(pasta, "dados.bin"), new byte[200000]);
        Copia("AppDoTeste.exe");
        Thread.Sleep(600);
        Matar(rodando);
        Process novo = Rodar(app);
        Thread.Sleep(600);
        Assert.False(fim.Task.IsCompleted);
        File.WriteAllText(Path.Combine(pasta, "..", "janelas.txt"), "janela hwnd=5 pid=" + novo.Id + " titulo=App novo");

        Assert.True(fim.Task.Wait(5000));
        Assert.Null(fim.Task.Result);
        Assert.Equal(percentuais.OrderBy(p => p), percentuais);
        Assert.Equal(0, percentuais.First());
        Assert.Contains(15, percentuais);
        Assert.Equal(95, percentuais.Last());
    }

    [Fact]
    public void InstaladorQueSaiSemEscreverOAppAcabaComMotivo()
    {
        instalacao.Comecar();
        Process rodando = Rodar(instalador);
        Assert.True(naFrente.Wait(5000));

        Matar(rodando);

        Assert.True(fim.Task.Wait(5000));
        Assert.Equal("o instalador fechou sem instalar o app novo", fim.Task.Result);
    }

    [Theory]
    [InlineData("--url x --versao 2 --app a.exe")]
    [InlineData("--url x --versao 2 --app a.exe --instalador b.exe --outra y")]
    public void OpcaoQueFaltaOuNaoExisteSaiComDois(string argumentos)
    {
        Process processo = Process.Start(new ProcessStartInfo("mono", "Instalando.exe " + argumentos)
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardError = true,
        })!;

        Assert.StartsWith("Uso: Instalando", processo.StandardError.ReadToEnd());
        Assert.True(processo.WaitForExit(20000));
        Assert.Equal(2, processo.ExitCode);
    }
}
