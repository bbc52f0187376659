/*
 * Sent message record: id for deletion, deletion time, and a label used in logs and saving.
 */
using System;

namespace TBotTimeManagment
{
    [Serializable]
    public class PostLink
    {
        public readonly int PostID;
        public DateTime TimeLeft { get; private set; }
        public string Name { get; set; }

        public PostLink(int postId, DateTime leftTime)
        {
            PostID = postId;
            TimeLeft = leftTime;
            Name = "unknown post";
        }
    }
}
