/*
 * Posts to one Telegram channel through a bot client. The constructor builds the client,
 * optionally behind an authenticated proxy and against a custom Bot API server, and fixes the
 * target chat. `SendMessage` publishes either a text or a photo with caption. It returns a
 * `PostLink` that carries the message id and the time the post should be deleted. `DeleteMessage`
 * removes a post by that id.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;

namespace TBotTimeManagment
{
    public class TelegramManager
    {
        private TelegramBotClient Bot;
        private ChatId ChannelId;
                
        /// <summary>
        /// On any error only the message is printed, and Bot or ChannelId stays null for later
        /// calls.
        /// </summary>
        public TelegramManager(string token, string channel)
        {
            try
            {
                Debug.Print("Инициализируем телеграмм бот...");
                // An empty BotApiUrl means Telegram's own server.
                var apiUrl = String.IsNullOrEmpty(XmlConfigManager.AppConfig.BotApiUrl) ? null : XmlConfigManager.AppConfig.BotApiUrl;
                if (XmlConfigManager.AppConfig.EnableProxy)
                {
                    var proxy = new WebProxy(XmlConfigManager.AppConfig.ProxyAdress, XmlConfigManager.AppConfig.ProxyPort);
                    proxy.Credentials = new NetworkCredential(XmlConfigManager.AppConfig.ProxyLogIn,
                        XmlConfigManager.AppConfig.ProxyPassword);
                    Debug.Print("Прокси: " + XmlConfigManager.AppConfig.ProxyAdress);
                    Bot = new TelegramBotClient(new TelegramBotClientOptions(token, apiUrl), new HttpClient(new HttpClientHandler { Proxy = proxy }));
                }
                else
                {
                    Bot = new TelegramBotClient(new TelegramBotClientOptions(token, apiUrl));
                }

                ChannelId = new ChatId(channel);
            }
            catch (Exception e)
            {
                Debug.Print(e.Message);
            }
            Debug.Print("Бот успешно инициализирован!");
        }
        /// <summary>
        /// `img` chooses the kind of post. Null, or the literal string "null", sends `msg` as text;
        /// an existing file path sends a photo; any other path returns null. The `PostLink`
        /// deletion time is `time` (or now when absent) plus `timeToDelete`. For example, now 12:00
        /// plus 30 minutes gives 12:30, and the default zero gives the post time itself.
        /// </summary>
        public async Task<PostLink> SendMessage(string msg, string img = null, DateTime? time = null, TimeSpan timeToDelete = default)
        {
            if (img != null)
            {
                // The literal "null" is the marker `VkScrapper` returns for a post without a
                // photo.
                if (img == "null")
                {
                    if (String.IsNullOrEmpty(msg))
                    {
                        Debug.Print("ОШИБКА: Сообщение не может быть пустым!");
                        return null;
                    }

                    // Send errors from the client are not caught here and reach the awaiting
                    // caller.
                    var res = await Bot.SendMessage(ChannelId, msg);
                    if (time == null)
                    {
                        time = DateTime.Now;
                    }
                    return new PostLink(res.MessageId, time.Value + timeToDelete);
                }

                InputFileStream input;
                if (System.IO.File.Exists(img))
                {
                    try
                    {
                        // A file that exists but cannot be opened, for example while locked,
                        // yields null rather than an exception.
                        input = InputFile.FromStream(System.IO.File.Open(img, System.IO.FileMode.Open), "PostImage");
                    }
                    catch
                    {
                        return null;
                    }
                    // With a photo, msg is sent as its caption and may be empty.
                    // The file is closed once the photo is sent, or the send fails.
                    Message res;
                    using (input.Content)
                        res = await Bot.SendPhoto(ChannelId, input, msg);
                    if (time == null)
                    {
                        time = DateTime.Now;
                    }
                    return new PostLink(res.MessageId, time.Value + timeToDelete);
                }

                return null;
            }
            else
            {
                if (String.IsNullOrEmpty(msg))
                {
                    Debug.Print("ОШИБКА: Сообщение не может быть пустым!");
                    return null;
                }

                var res = await Bot.SendMessage(ChannelId, msg);
                if (time == null)
                {
                    time = DateTime.Now;
                }
                return new PostLink(res.MessageId, time.Value + timeToDelete);
            }
        }

        /// <summary>
        /// Because the method is async void, callers start the deletion without awaiting it.
        /// Failures are caught and reported here, since no caller can observe them.
        /// </summary>
        public async void DeleteMessage(int id)
        {
            try
            {
                await Bot.DeleteMessage(ChannelId, id);
            }
            catch
            {
                Debug.Print("ОШИБКА: не удалось удалить пост.");
            }
        }

    }
}
