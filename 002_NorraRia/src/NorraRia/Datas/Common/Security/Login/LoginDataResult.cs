/*
 * Holds the outcome of a login: a success flag, a token response, error text, whether two-factor
 * is required, and TwoF.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraRia.Datas.Common.Security.Login
{
    public class LoginDataResult
    {
        public bool Success { get; set; }
        public QuaviZo.sources.TokenResponse token { get; set; }
        public string Error { get; set; }
        public bool TwoFARequired { get; set; }
        public string TwoF { get; set; }
    }

    class token
    {
    }
}
