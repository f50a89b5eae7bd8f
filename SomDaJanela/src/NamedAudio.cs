using System.Collections.Generic;

namespace SomDaJanela
{
    public static class NamedAudio
    {
        // O som só dos programas da lista, com os filhos deles. Ninguém é excluído: quem está na
        // lista foi pedido.
        public static void Run(HashSet<string> named, bool verbose)
        {
            SystemAudio.Run(new HashSet<uint>(), new HashSet<string>(), verbose, named);
        }
    }
}
