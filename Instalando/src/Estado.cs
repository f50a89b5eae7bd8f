/*
 * Progress flags and fractions for one installation, which Instalacao only ever turns true or
 * raises.
 */
namespace Instalando;

public struct Estado
{
    public bool AppFechou;

    public bool InstaladorVisto;

    public bool DesinstaladorVisto;

    public bool ArquivosSairam;

    public double Descompactado;

    public double Copiado;

    public bool AppNovo;

    public bool InstaladorSaiu;

    public bool JanelaNova;
}
