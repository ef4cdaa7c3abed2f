/*
 * One attachment record: plain string fields plus a nested media and target, both null until
 * assigned.
 */
namespace QuaviZo.sources
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class FacebookAttachmentsItem
    {
        public string description { get; set; }
        public FaceBookMedia media { get; set; }

        public FaceBookTarget target { get; set; }

        public string type { get; set; }
        public string url { get; set; }
        public string title { get; set; }
    }
}
