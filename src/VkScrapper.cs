/*
 * Signs in to VK with the configured app id and credentials, then polls a group wall for new
 * posts. `GetWallPost` fetches the 16 most recent posts and keeps those with text. It returns the
 * first of them only if it is newer than the last one returned, downloading its photo to a fixed
 * file when present. The "null" image marker it produces is the one `TelegramManager.SendMessage`
 * treats as text-only.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using VkNet;
using VkNet.Enums.Filters;
using VkNet.Model;
using VkNet.Model.Attachments;
using VkNet.Model.RequestParams;

namespace TBotTimeManagment
{
    class VkScrapper
    {
        VkApi VkApi;
        /// <summary>
        /// Starts at DateTime's default value, so the first check accepts the newest post.
        /// </summary>
        private DateTime? LastPost;

        private const string VkImgPath = "Data\\VkPostImg.png";
        public VkScrapper()
        {
            Debug.Print("Инициализация VkApi...");
            VkApi = new VkApi();
            VkApi.Authorize(new ApiAuthParams { ApplicationId = XmlConfigManager.AppConfig.VkAppID, Login = XmlConfigManager.AppConfig.VKUserBotProviderLogin, Password = XmlConfigManager.AppConfig.VKUserBotProviderPassword, Settings = Settings.All });
            LastPost = new DateTime();
            Debug.Print("VkApi инициализирован.");
        }
        public async Task<FileContentManager.ImgTextPair> GetWallPost()
        {
            var posts = VkApi.Wall.Get(new WallGetParams { OwnerId = XmlConfigManager.AppConfig.VKGroupId, Count = 16 }, false);

            var notNullPost = new System.Collections.Generic.List<Post>();
            foreach (var p in posts.WallPosts)
            {
                if(!String.IsNullOrEmpty(p.Text))
                {
                    notNullPost.Add(p);
                }
            }

            if (notNullPost.Count > 0)
            {
                // Only the first text post in the fetched order is compared. A post whose Date is
                // null never passes.
                if (notNullPost[0].Date > LastPost)
                {
                    string text = notNullPost[0].Text;
                    // A post without a photo goes out as text only.
                    string img = "null";
                    if (notNullPost[0].Attachment?.Type == typeof(Photo))
                    {
                        var v = notNullPost[0].Attachment.Instance as Photo;
                        using (WebClient wc = new WebClient())
                        {
                            // Saves the last entry of `Sizes` to the same file every time, so each
                            // new post overwrites the previous image.
                            wc.DownloadFile(v.Sizes[v.Sizes.Count - 1].Src, VkImgPath);
                        }
                        img = VkImgPath;
                    }
                    LastPost = notNullPost[0].Date;
                    return new FileContentManager.ImgTextPair(img, text);
                }
                // Null here means nothing new. The pair below with a null text means the fetch
                // held no text posts at all.
                return null;
            }

            return new FileContentManager.ImgTextPair("null", null);
        }

        public void PrepareTest()
        {
            // Resetting `LastPost` makes the next call return the newest post again.
            LastPost = new DateTime();
        }
    }
}
