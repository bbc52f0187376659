// Stand-in for the servers the bot talks to, reached at http://127.0.0.1:<port>/ (usage: ApiServer.exe <port> <data folder>).
// It takes any host name on that port, so that it also answers the requests that the bot sends
// through it as a proxy (the bot's proxy settings pointing at it), which name another host.
// - the Telegram Bot API: sendMessage, sendPhoto (each photo saved as <message_id>.png in the
//   working folder) and deleteMessage;
// - VK's wall.get: the posts of owner_id in <data>/wall.json, read on each request, newest first;
// - the currency rates: a request with q=PAIR answers {"PAIR":{"val":rate}} from <data>/rates.json;
// - anything else: the file under <data>, or 404.
// It prints one line per message sent and per message deleted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    static class Program
    {
        static string data;
        static int lastMessageId;
        static readonly HashSet<int> messages = new HashSet<int>();

        static void Main(string[] args)
        {
            data = args[1];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:{0}/, data in {1}", args[0], Path.GetFullPath(data));
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error on {0}: {1}", context.Request.Url, e.Message);
                    Answer(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            var method = path.Substring(path.LastIndexOf('/') + 1);
            // Any token after /bot is accepted here, whereas the Telegram Bot API answers 401
            // Unauthorized to a token it does not know.
            if (path.StartsWith("/bot"))
            {
                var fields = ReadFields(request);
                if (method == "deleteMessage")
                {
                    int id = (int)fields["message_id"];
                    if (!messages.Remove(id))
                    {
                        AnswerJson(response, 400, new JObject { ["ok"] = false, ["error_code"] = 400, ["description"] = "Bad Request: message to delete not found" });
                        return;
                    }
                    Console.WriteLine("deleted message {0}", id);
                    AnswerJson(response, 200, new JObject { ["ok"] = true, ["result"] = true });
                    return;
                }
                if (method != "sendMessage" && method != "sendPhoto")
                {
                    AnswerJson(response, 404, new JObject { ["ok"] = false, ["error_code"] = 404, ["description"] = "Not Found" });
                    return;
                }
                // Message ids come from one counter shared by all chats, starting at 1 each time
                // the server starts; Telegram numbers messages within each chat.
                var messageId = ++lastMessageId;
                messages.Add(messageId);
                if (method == "sendPhoto")
                {
                    var file = Path.GetFullPath(messageId + ".png");
                    // The photo field names the form part that holds the file: "attach://<part>".
                    File.WriteAllBytes(file, (byte[])fields[((string)fields["photo"]).Replace("attach://", "")]);
                    Console.WriteLine("sent photo {0} to {1} caption: {2} file: {3}", messageId, fields["chat_id"], OneLine(fields["caption"]), file);
                }
                else
                    Console.WriteLine("sent message {0} to {1} text: {2}", messageId, fields["chat_id"], OneLine(fields["text"]));
                long.TryParse((string)fields["chat_id"], out long chatId);
                // The result holds only message_id, date and a chat that is always of type
                // channel, with id 0 when chat_id is not a number such as an @username. Telegram
                // returns the whole sent message with the real chat.
                AnswerJson(response, 200, new JObject
                {
                    ["ok"] = true,
                    ["result"] = new JObject
                    {
                        ["message_id"] = messageId,
                        ["date"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ["chat"] = new JObject { ["id"] = chatId, ["type"] = "channel" }
                    }
                });
            }
            else if (path == "/method/wall.get")
            {
                var owner = request.QueryString["owner_id"];
                var items = JArray.Parse(File.ReadAllText(Path.Combine(data, "wall.json")))
                    .Where(p => (string)p["owner_id"] == owner)
                    .OrderByDescending(p => (long)p["date"])
                    .Take(int.Parse(request.QueryString["count"] ?? "20"))
                    .ToList();
                // Here count is the number of items left after Take, while VK gives the wall's
                // total; no access_token or v is required, unlike VK, which refuses the call
                // without them.
                AnswerJson(response, 200, new JObject { ["response"] = new JObject { ["count"] = items.Count, ["items"] = new JArray(items) } });
            }
            else if (request.QueryString["q"] != null)
            {
                var pair = request.QueryString["q"];
                var rate = JObject.Parse(File.ReadAllText(Path.Combine(data, "rates.json")))[pair];
                AnswerJson(response, 200, new JObject { [pair] = new JObject { ["val"] = rate } });
            }
            else
            {
                var file = Path.Combine(data, Uri.UnescapeDataString(path.TrimStart('/')));
                if (!File.Exists(file))
                {
                    Answer(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not Found"));
                    return;
                }
                var types = new Dictionary<string, string> { [".html"] = "text/html; charset=utf-8", [".png"] = "image/png", [".jpg"] = "image/jpeg" };
                types.TryGetValue(Path.GetExtension(file), out string type);
                Answer(response, 200, type ?? "application/octet-stream", File.ReadAllBytes(file));
            }
        }

        /// <summary>
        /// The request's parameters: a JSON body or a multipart form (a file part as bytes).
        /// </summary>
        static JObject ReadFields(HttpListenerRequest request)
        {
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            var type = request.ContentType ?? "";
            if (type.StartsWith("application/json"))
                return JObject.Parse(Encoding.UTF8.GetString(body));
            var fields = new JObject();
            if (!type.StartsWith("multipart/form-data"))
                return fields;
            var boundary = Encoding.ASCII.GetBytes("--" + type.Substring(type.IndexOf("boundary=") + 9).Trim('"'));
            var start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                var partStart = start + boundary.Length + 2;
                var next = IndexOf(body, boundary, partStart);
                if (next < 0)
                    break;
                var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                var headers = Encoding.UTF8.GetString(body, partStart, headersEnd - partStart);
                var name = headers.Substring(headers.IndexOf(" name=") + 6).Split(';', '\r')[0].Trim('"');
                var content = body.Skip(headersEnd + 4).Take(next - 2 - headersEnd - 4).ToArray();
                fields[name] = headers.Contains("filename") ? new JValue(content) : new JValue(Encoding.UTF8.GetString(content));
                start = next;
            }
            return fields;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        static string OneLine(JToken text)
        {
            return ((string)text ?? "").Replace("\r", "").Replace("\n", "\\n");
        }

        static void AnswerJson(HttpListenerResponse response, int status, JObject json)
        {
            Answer(response, status, "application/json", Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)));
        }

        static void Answer(HttpListenerResponse response, int status, string type, byte[] content)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
            response.OutputStream.Close();
        }
    }
}
