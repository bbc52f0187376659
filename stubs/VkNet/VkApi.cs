// Stand-in for VkNet, which no registry here serves: only the members that VkScrapper calls.
// Authorize is the sign-in: it keeps its parameters and reaches no server. Wall.Get asks
// <VK_API_URL>/method/wall.get (the real VK API address when VK_API_URL is not set).
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using VkNet.Enums.Filters;
using VkNet.Model;
using VkNet.Model.Attachments;
using VkNet.Model.RequestParams;

namespace VkNet
{
    public class VkApi
    {
        private ApiAuthParams authParams;

        public WallCategory Wall { get; } = new WallCategory();

        public void Authorize(ApiAuthParams @params)
        {
            authParams = @params;
        }
    }

    public class WallCategory
    {
        /// <summary>
        /// skipAuthorization is ignored, and the query carries no access_token or v, which VkNet
        /// adds to its calls.
        /// </summary>
        public WallGetObject Get(WallGetParams @params, bool skipAuthorization = false)
        {
            var host = Environment.GetEnvironmentVariable("VK_API_URL");
            var url = string.Format("{0}/method/wall.get?owner_id={1}&count={2}",
                string.IsNullOrEmpty(host) ? "https://api.vk.com" : host.TrimEnd('/'), @params.OwnerId, @params.Count);
            string json;
            using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                json = client.DownloadString(url);

            var posts = new List<Post>();
            foreach (var item in JObject.Parse(json)["response"]["items"])
            {
                Attachment attachment = null;
                var first = item["attachments"]?.First;
                if (first != null && (string)first["type"] == "photo")
                {
                    var sizes = new List<PhotoSize>();
                    foreach (var size in first["photo"]["sizes"])
                        sizes.Add(new PhotoSize { Src = new Uri((string)size["url"]) });
                    attachment = new Attachment { Type = typeof(Photo), Instance = new Photo { Sizes = sizes } };
                }
                else if (first != null)
                {
                    // Any other attachment keeps its raw JSON, with Type set to object, where
                    // VkNet gives the matching model type, such as Video.
                    attachment = new Attachment { Type = typeof(object), Instance = first };
                }
                posts.Add(new Post
                {
                    Text = (string)item["text"],
                    Date = DateTimeOffset.FromUnixTimeSeconds((long)item["date"]).LocalDateTime,
                    Attachment = attachment
                });
            }
            return new WallGetObject { WallPosts = posts.AsReadOnly() };
        }
    }
}

namespace VkNet.Enums.Filters
{
    public sealed class Settings
    {
        public static readonly Settings All = new Settings();
    }
}

namespace VkNet.Model
{
    public class ApiAuthParams
    {
        public ulong ApplicationId { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public Settings Settings { get; set; }
    }

    public class WallGetObject
    {
        public IReadOnlyList<Post> WallPosts { get; set; }
    }

    public class Post
    {
        public string Text { get; set; }
        public DateTime? Date { get; set; }
        public Attachment Attachment { get; set; }
    }
}

namespace VkNet.Model.Attachments
{
    public class Attachment
    {
        public Type Type { get; set; }
        public object Instance { get; set; }
    }

    public class Photo
    {
        public IReadOnlyList<PhotoSize> Sizes { get; set; }
    }

    public class PhotoSize
    {
        public Uri Src { get; set; }
    }
}

namespace VkNet.Model.RequestParams
{
    public class WallGetParams
    {
        public long? OwnerId { get; set; }
        public ulong Count { get; set; }
    }
}
