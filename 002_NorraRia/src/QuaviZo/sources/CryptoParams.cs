using System.Reflection;

namespace QuaviZo.sources
{
    /// <summary>
    /// Crypto parameters of a token.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class CryptoParams
    {
    }
}
