/*
 * Image size as two integers plus a source string, with no behaviour.
 */
namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class FaceBookImage
    {
        public int height { get; set; }
        public string src { get; set; }
        public int width { get; set; }
    }
}
