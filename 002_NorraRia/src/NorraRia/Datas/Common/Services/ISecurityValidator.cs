namespace NorraRia.Datas.Common.Services
{
    /// <summary>
    /// Validation des URL de flux et de médias
    /// </summary>
    public interface ISecurityValidator
    {
        ValidationResult ValidateRssUrl(string url);

        ValidationResult ValidateMediaUrl(string url);
    }
}
