namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Symmetric encryption of the option strings (QuaviZoOptions.xml, company keys).
    /// </summary>
    public interface ICryptoService
    {
        string EncryptString(string plainText);
        string DecryptString(string cipherText);
        string Decrypt(string cipherText, bool useHashing);
    }
}
