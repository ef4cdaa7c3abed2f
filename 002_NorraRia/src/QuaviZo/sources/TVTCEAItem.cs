/*
 * A property bag of nine string auto-properties with no logic; numbers and states are all held as
 * text, with no parsing or checking.
 */
namespace QuaviZo.sources
{
    public  class TVTCEAItem
    {
        public string mainFrame { get; set; }
        public string mainFrameState { get; set; }
        public string mainFrameColor { get; set; }
        
        public string loadPortNumber { get; set; }
        public string loadPortDescription { get; set; }
        public string loadPortState { get; set; }
        public string couleurLegende { get; set; }
        public string tpsProcessEstime { get; set; }
        public string TVDisplayGroupNumber { get; set; }
    }
}
