/*
 * Plain record for one coffreCredentialsHead.coffres entry; every string field starts empty rather
 * than null when constructed.
 */
namespace QuaviZo.sources
{
    public class coffreCredential
    {
        public string name = "";
        public string url = "";
        public string user = "";
        public string password = "";
        public string token = "";
        public string httpsUser = "";
        public string httpsPassword = "";

    }
}
