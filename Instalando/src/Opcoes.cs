using System;

namespace Instalando;

public sealed class Opcoes
{
    /// <summary>
    /// The app's window, IntPtr.Zero when not given; Tela then centres itself.
    /// </summary>
    public IntPtr Janela { get; private set; }

    public string Url { get; private set; } = "";

    /// <summary>
    /// A folder that Tela maps to https://espelho.instalacao/, null when not given.
    /// </summary>
    public string? Tela { get; private set; }

    public string Versao { get; private set; } = "";

    /// <summary>
    /// The full path of the app's exe.
    /// </summary>
    public string App { get; private set; } = "";

    /// <summary>
    /// The full path of the installer's exe.
    /// </summary>
    public string Instalador { get; private set; } = "";

    /// <summary>
    /// Null when an option is unknown, lacks its value or a required one is missing.
    /// </summary>
    public static Opcoes? Ler(string[] args)
    {
        Opcoes opcoes = new Opcoes();
        if (args.Length % 2 != 0)
        {
            return null;
        }

        for (int i = 0; i < args.Length; i += 2)
        {
            string valor = args[i + 1];
            switch (args[i])
            {
                case "--janela" when long.TryParse(valor, out long janela): opcoes.Janela = new IntPtr(janela); break;
                case "--url": opcoes.Url = valor; break;
                case "--tela": opcoes.Tela = valor; break;
                case "--versao": opcoes.Versao = valor; break;
                case "--app": opcoes.App = valor; break;
                case "--instalador": opcoes.Instalador = valor; break;
                default: return null;
            }
        }

        return opcoes.Url.Length > 0 && opcoes.Versao.Length > 0 && opcoes.App.Length > 0 && opcoes.Instalador.Length > 0 ? opcoes : null;
    }
}
