using System;

namespace SomDaJanela
{
    /// <summary>
    /// A known failure: Main prints its message as it is and returns 2.
    /// </summary>
    public sealed class Falha : Exception
    {
        public Falha(string message) : base(message) { }
    }
}
