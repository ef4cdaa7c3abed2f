/*
 * Wraps a single FaceBookImage, which stays null until assigned.
 */
namespace QuaviZo.sources
{
    public class FaceBookMedia
    {
        public FaceBookImage image { get; set; }
    }
}
