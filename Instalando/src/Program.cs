using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Instalando;

public static class Program
{
    const string Uso = "Uso: Instalando [--janela <hwnd>] --url <página> [--tela <pasta>] --versao <versão> --app <exe do app> --instalador <exe do instalador>";

    /// <summary>
    /// The window's and the page's background while the page loads.
    /// </summary>
    public static readonly Color Fundo = Color.FromArgb(32, 32, 32);

    public static readonly string PastaDoPrograma = Path.GetDirectoryName(typeof(Program).Assembly.Location)!;

    /// <summary>
    /// The app reads stdout; stderr carries the log. Both flush each line at once.
    /// </summary>
    static readonly TextWriter Saida = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });

    static readonly TextWriter Log = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });

    [STAThread]
    static int Main(string[] args)
    {
        Opcoes? opcoes = Opcoes.Ler(args);
        if (opcoes == null)
        {
            Log.WriteLine(Uso);
            return 2;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Tela tela = new Tela(opcoes);
        Application.Run(tela);
        return tela.Codigo;
    }

    /// <summary>
    /// One line to the app: "pronto" or "erro …".
    /// </summary>
    public static void Responder(string texto) => Saida.WriteLine(texto);

    /// <summary>
    /// One log line, "nivel: texto"; the levels are "info", "warn" and "error".
    /// </summary>
    public static void Registrar(string texto, string nivel) => Log.WriteLine(nivel + ": " + texto);
}
