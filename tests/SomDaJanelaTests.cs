/*
 * Runs the built program under Mono as a child process and checks its exit code, output and error
 * text. Each test first writes a table of windows and processes to a temporary file, whose path
 * the child receives through JANELAS. Iniciar starts the child with all three streams redirected.
 * Fim collects the results once the child ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Starts the built som-da-janela.exe under Mono as the main app does, stdin an open pipe, with a
/// window table for the Windows stand-in (stubs/windows; ./test sets LD_LIBRARY_PATH).
/// </summary>
public class SomDaJanelaTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own table file.
    /// </summary>
    readonly string tabela = Path.GetTempFileName();

    Process Iniciar(params string[] argumentos)
    {
        // Arguments are joined with spaces and not quoted, so one element such as "--pid x"
        // becomes two arguments.
        ProcessStartInfo inicio = new ProcessStartInfo("mono", "som-da-janela.exe " + string.Join(" ", argumentos))
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        inicio.EnvironmentVariables["JANELAS"] = tabela;
        return Process.Start(inicio);
    }

    static (int codigo, string saida, string erro) Fim(Process processo)
    {
        // Each ReadToEnd returns only once the child closes that stream, so stdout is drained
        // before stderr. The 20-second wait then fails the test if the child has not exited.
        string saida = processo.StandardOutput.ReadToEnd();
        string erro = processo.StandardError.ReadToEnd();
        Assert.True(processo.WaitForExit(20000));
        return (processo.ExitCode, saida, erro.Trim());
    }

    [Fact]
    public void MinimizadasListaSoAsDaBarraDeTarefas()
    {
        // Only hwnd 10, 14 and 18 should be listed. 11 is not minimized, and 12, 13, 15 and 16 are
        // filtered by their flags, owner or missing title. 17 is removed by --excluir-pid. Frame
        // 18 is reported with pid 104, taken from its child window 20.
        File.WriteAllText(tabela, string.Join("\n",
            "# tabela do teste",
            "janela hwnd=10 pid=100 minimizada=1 titulo=Música \"boa\"",
            "janela hwnd=11 pid=100 titulo=Aberta",
            "janela hwnd=12 pid=101 minimizada=1 estiloEx=80 titulo=Ferramenta",
            "janela hwnd=13 pid=101 minimizada=1 dono=10 titulo=Dona",
            "janela hwnd=14 pid=101 minimizada=1 dono=10 estiloEx=40000 titulo=Dona mas app",
            "janela hwnd=15 pid=101 minimizada=1 encoberta=1 titulo=Encoberta",
            "janela hwnd=16 pid=101 minimizada=1",
            "janela hwnd=17 pid=102 minimizada=1 titulo=Excluída",
            "janela hwnd=18 pid=103 minimizada=1 classe=ApplicationFrameWindow titulo=Filmes",
            "janela hwnd=19 pai=18 pid=103 classe=Windows.UI.Core.CoreWindow",
            "janela hwnd=20 pai=18 pid=104 classe=Windows.UI.Core.CoreWindow",
            "processo pid=100 exe=/apps/musica.exe",
            "processo pid=101 exe=/apps/outro.exe",
            "processo pid=103 exe=/windows/ApplicationFrameHost.exe",
            "processo pid=104 exe=/apps/Filmes.exe"));

        (int codigo, string saida, _) = Fim(Iniciar("--minimizadas", "--excluir-pid", "102"));

        Assert.Equal(0, codigo);
        // Output is compact JSON in table order, and the quotes inside the title are escaped.
        Assert.Equal("[{\"hwnd\":10,\"title\":\"Música \\\"boa\\\"\",\"pid\":100,\"exe\":\"/apps/musica.exe\"}," +
            "{\"hwnd\":14,\"title\":\"Dona mas app\",\"pid\":101,\"exe\":\"/apps/outro.exe\"}," +
            "{\"hwnd\":18,\"title\":\"Filmes\",\"pid\":104,\"exe\":\"/apps/Filmes.exe\"}]", saida);
    }

    [Theory]
    [InlineData("janela hwnd=30 titulo=De volta", 0, "ok")]
    [InlineData("", 3, "A janela fechou.")]
    public void EsperarAcabaQuandoAJanelaVoltaOuFecha(string depois, int esperado, string mensagem)
    {
        File.WriteAllText(tabela, "janela hwnd=30 minimizada=1 titulo=Minimizada");
        Process processo = Iniciar("--esperar", "30");
        // After 1.5 seconds the child must still be waiting for window 30 to change.
        Thread.Sleep(1500);
        Assert.False(processo.HasExited);

        // Replaced in one step, so that the stand-in never reads a half-written table.
        File.WriteAllText(tabela + ".nova", depois);
        File.Replace(tabela + ".nova", tabela, null);

        // In both cases stdout stays empty. A window that is no longer minimized gives code 0 with
        // "ok" on stderr, and an empty table gives code 3.
        Assert.Equal((esperado, "", mensagem), Fim(processo));
    }

    [Theory]
    [InlineData("", "--esperar", "Uso: som-da-janela")]
    [InlineData("", "--pid x", "Uso: som-da-janela")]
    [InlineData("", "--nomes ,", "Uso: som-da-janela")]
    [InlineData("sistema versao=10.0.19000", "--pid 1", "Pegar o som de um programa só precisa do Windows 10 versão 2004 ou mais novo.")]
    [InlineData("sistema versao=10.0.19041", "--pid 999999999", "O programa dessa janela fechou.")]
    [InlineData("", "--hwnd 40", "A janela fechou.")]
    public void FalhaConhecidaSaiComDois(string linha, string argumentos, string mensagem)
    {
        // An empty line leaves the table empty. With 10.0.19041 the child passes the version check
        // and reports the closed program instead.
        File.WriteAllText(tabela, linha);

        (int codigo, string saida, string erro) = Fim(Iniciar(argumentos));

        Assert.Equal(2, codigo);
        // StartsWith is used because the usage text may continue past its first words.
        Assert.StartsWith(mensagem, erro);
    }
}
