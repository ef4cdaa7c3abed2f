namespace NorraRia.Models.Solum
{
    /// <summary>
    /// One page of a label as the Solum API reports it.
    /// </summary>
    public class LabelPageInfo
    {
        public int Index { get; set; }
        public string State { get; set; }
        public string Content { get; set; }
        public string LastUpdateTime { get; set; }
        public string BatchId { get; set; }
        public int? Sequence { get; set; }
    }
}
