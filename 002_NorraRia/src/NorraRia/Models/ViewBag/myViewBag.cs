using NorraRia.Models.Users;

namespace NorraRia.Models.ViewBag
{
    /// <summary>
    /// What a controller knows of the calling user.
    /// </summary>
    public class myViewBag
    {
        public TVTUser? tvtUser { get; set; }
        public string userEmail { get; set; } = "";

        /// <summary>
        /// True when the request came in with an AI client's API key.
        /// </summary>
        public bool IsAIAccess { get; set; }
    }
}
