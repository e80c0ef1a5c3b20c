using System.Collections.Generic;

namespace SolteVan
{
    /// <summary>Antwort einer Anfrage über Http.</summary>
    internal class HttpResult
    {
        public int Status;
        /// <summary>UTF-8 text of the body, trimmed.</summary>
        public string Body = "";
        /// <summary>Raw bytes of the body (after de-chunking).</summary>
        public byte[] Data = new byte[0];
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
    }
}
