using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Instalando;

/// <summary>
/// Watches the installation and runs nothing. Every 250 ms it fills one Estado from the processes,
/// the app's folder and the windows, reports the percent, and ends once the new app's window shows
/// or the installation has failed.
/// </summary>
public sealed class Instalacao
{
    const int Intervalo = 250;

    static readonly TimeSpan Prazo = TimeSpan.FromSeconds(60);

    readonly Opcoes opcoes;

    readonly Action<int> progresso;

    readonly Action naFrente;

    readonly Action<string?> fim;

    readonly string pasta;

    readonly string nomeDoApp;

    readonly string nomeDoInstalador;

    /// <summary>
    /// Held through each look, so that after Parar returns no callback runs.
    /// </summary>
    readonly object trava = new object();

    Estado estado;

    Timer? relogio;

    bool parada;

    DateTime comeco;

    DateTime instaladorSaiu;

    /// <summary>
    /// The other programs in the app's folder when Comecar ran: the old version's uninstaller is
    /// one of them.
    /// </summary>
    string[] outros = Array.Empty<string>();

    long bytesNoComeco;

    long tamanhoDoInstalador;

    public Instalacao(Opcoes opcoes, Action<int> progresso, Action naFrente, Action<string?> fim)
    {
        this.opcoes = opcoes;
        this.progresso = progresso;
        this.naFrente = naFrente;
        this.fim = fim;
        pasta = Path.GetDirectoryName(opcoes.App)!;
        nomeDoApp = Path.GetFileNameWithoutExtension(opcoes.App);
        nomeDoInstalador = Path.GetFileNameWithoutExtension(opcoes.Instalador);
    }

    public void Comecar()
    {
        comeco = DateTime.UtcNow;
        string proprio = Path.GetFileNameWithoutExtension(typeof(Instalacao).Assembly.Location);
        outros = Directory.GetFiles(pasta, "*.exe")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(nome => !nome.Equals(nomeDoApp, StringComparison.OrdinalIgnoreCase) && !nome.Equals(proprio, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        bytesNoComeco = Bytes();
        tamanhoDoInstalador = File.Exists(opcoes.Instalador) ? new FileInfo(opcoes.Instalador).Length : 0;
        relogio = new Timer(Olhar, null, 0, Intervalo);
    }

    public void Parar()
    {
        lock (trava)
        {
            parada = true;
            relogio?.Dispose();
        }
    }

    void Olhar(object? _)
    {
        lock (trava)
        {
            if (parada)
            {
                return;
            }

            try
            {
                // The installer is looked at before the files, so that once it has left, what it
                // wrote is already there to see.
                ILookup<string, int> rodando = Processos();
                bool instaladorRoda = rodando.Contains(nomeDoInstalador);
                estado.AppFechou |= !rodando.Contains(nomeDoApp);
                if (instaladorRoda && !estado.InstaladorVisto)
                {
                    estado.InstaladorVisto = true;
                    naFrente();
                }

                estado.DesinstaladorVisto |= outros.Any(rodando.Contains);
                estado.ArquivosSairam |= !File.Exists(opcoes.App);
                if (estado.ArquivosSairam)
                {
                    double agora = Bytes();
                    estado.Descompactado = Math.Max(estado.Descompactado, Math.Min(1, agora / Math.Max(1, tamanhoDoInstalador)));
                    estado.Copiado = Math.Max(estado.Copiado, Math.Min(1, agora / Math.Max(1, bytesNoComeco)));
                }

                // A copied or unpacked file may keep its old date, so an exe that came back after
                // leaving is new too.
                estado.AppNovo |= File.Exists(opcoes.App) && (estado.ArquivosSairam || File.GetLastWriteTimeUtc(opcoes.App) > comeco);
                if (estado.InstaladorVisto && !instaladorRoda && !estado.InstaladorSaiu)
                {
                    estado.InstaladorSaiu = true;
                    instaladorSaiu = DateTime.UtcNow;
                }

                estado.JanelaNova |= estado.AppNovo && JanelaDoApp(rodando[nomeDoApp]);
            }
            catch (IOException)
            {
                // A file or the folder went away during the look; the next look sees it.
                return;
            }

            progresso((int)Math.Round(
                5 * ((estado.AppFechou ? 1 : 0) + (estado.InstaladorVisto ? 1 : 0) + (estado.DesinstaladorVisto ? 1 : 0) + (estado.ArquivosSairam ? 1 : 0))
                + 20 * estado.Descompactado + 40 * estado.Copiado + (estado.AppNovo ? 10 : 0) + (estado.InstaladorSaiu ? 5 : 0)));

            if (estado.JanelaNova)
            {
                Acabar(null);
            }
            else if (!estado.InstaladorVisto && DateTime.UtcNow - comeco > Prazo)
            {
                Acabar("o instalador não abriu");
            }
            else if (estado.InstaladorSaiu && !estado.AppNovo)
            {
                Acabar("o instalador fechou sem instalar o app novo");
            }
            else if (estado.InstaladorSaiu && DateTime.UtcNow - instaladorSaiu > Prazo)
            {
                Acabar("o app novo não abriu a janela");
            }
        }
    }

    void Acabar(string? motivo)
    {
        Parar();
        fim(motivo);
    }

    /// <summary>
    /// One look at the running processes, by name: the pids of each.
    /// </summary>
    static ILookup<string, int> Processos()
    {
        Process[] processos = Process.GetProcesses();
        ILookup<string, int> porNome = processos.ToLookup(Nome, processo => processo.Id, StringComparer.OrdinalIgnoreCase);
        foreach (Process processo in processos)
        {
            processo.Dispose();
        }

        return porNome;
    }

    /// <summary>
    /// "" for a process that ended since the look.
    /// </summary>
    static string Nome(Process processo)
    {
        try
        {
            return processo.ProcessName;
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }

    long Bytes() => new DirectoryInfo(pasta).EnumerateFiles("*", SearchOption.AllDirectories).Sum(arquivo => arquivo.Length);

    /// <summary>
    /// A visible top-level window of a process with the app exe's name.
    /// </summary>
    static bool JanelaDoApp(IEnumerable<int> doApp)
    {
        HashSet<uint> pids = new HashSet<uint>(doApp.Select(pid => (uint)pid));
        bool achou = false;
        Native.EnumWindows((janela, _) =>
        {
            achou = Native.IsWindowVisible(janela) && Native.GetWindowThreadProcessId(janela, out uint pid) != 0 && pids.Contains(pid);
            return !achou;
        }, IntPtr.Zero);
        return achou;
    }
}
