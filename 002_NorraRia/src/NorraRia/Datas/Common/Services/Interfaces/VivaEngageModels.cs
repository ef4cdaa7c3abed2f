/*
 * Plain data holders for Viva Engage content: a page of community messages, each message with its
 * author and its attachments, plus a community record. The classes hold no logic. A message points
 * to its author through CreatedBy and to its files through Attachments. A page carries
 * HasMoreMessages and OldestMessageId next to its messages.
 */
namespace NorraRia.Datas.Common.Services.Interfaces
{
    /// <summary>
    /// Page de messages d'une communauté Viva Engage
    /// </summary>
    public class VivaEngagePostsResponse
    {
        /// <summary>
        /// Starts as an empty list, so a page with no messages can be enumerated without a null
        /// check, unless a caller assigns null.
        /// </summary>
        public List<VivaEngagePost> Messages { get; set; } = new();

        public bool HasMoreMessages { get; set; }

        public string OldestMessageId { get; set; }

        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Message Viva Engage
    /// </summary>
    public class VivaEngagePost
    {
        public string Id { get; set; }

        public string Body { get; set; }

        public string PlainBody { get; set; }

        public string WebUrl { get; set; }

        /// <summary>
        /// Held as text, unlike VivaEngageCommunity.CreatedAt, which is a DateTime, so it keeps
        /// whatever format it was given in.
        /// </summary>
        public string CreatedAt { get; set; }

        public VivaEngageUser CreatedBy { get; set; }

        public int LikedByCount { get; set; }

        public string ThreadId { get; set; }

        public string GroupId { get; set; }

        public string RepliedToId { get; set; }

        public string SharedMessageId { get; set; }

        public string MessageType { get; set; }

        /// <summary>
        /// Starts empty, like Messages, so a message without files yields an empty list rather than
        /// null.
        /// </summary>
        public List<VivaEngageAttachment> Attachments { get; set; } = new();
    }

    /// <summary>
    /// Pièce jointe d'un message Viva Engage
    /// </summary>
    public class VivaEngageAttachment
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string WebUrl { get; set; }

        public string DownloadUrl { get; set; }

        public long Size { get; set; }

        public string ContentType { get; set; }

        public string ThumbnailUrl { get; set; }

        public string SharePointId { get; set; }

        public string SharePointWebUrl { get; set; }

        public string StorageType { get; set; }
    }

    /// <summary>
    /// Auteur d'un message Viva Engage
    /// </summary>
    public class VivaEngageUser
    {
        public string Id { get; set; }

        public string FullName { get; set; }

        public string Email { get; set; }

        public string MugshotUrl { get; set; }
    }

    /// <summary>
    /// Communauté Viva Engage
    /// </summary>
    public class VivaEngageCommunity
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string WebUrl { get; set; }

        /// <summary>
        /// Kept apart from Privacy; nothing here keeps the two values consistent.
        /// </summary>
        public bool IsPublic { get; set; }

        public string Privacy { get; set; }

        public int MemberCount { get; set; }

        public string MugshotUrl { get; set; }

        public string GroupType { get; set; }

        public bool ShowInDirectory { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
