namespace NorraRia.Datas.Common.Security
{
    /// <summary>
    /// Aide à l'analyse XML sécurisée
    /// </summary>
    public interface IXmlSecurityHelper
    {
    }
}
