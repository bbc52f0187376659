using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using TBotTimeManagment;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace TBotTimeManagment.Tests
{
    /// <summary>
    /// A program run by Mono with its standard streams redirected.
    /// </summary>
    public class Run : IDisposable
    {
        /// <summary>
        /// Found by climbing from the test binaries' folder to the one holding
        /// TBotTimeManagment.slnx; both executables are located from it.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// This is the name of the folder above the test output, so a test built in bin/Debug/net48
        /// runs the bot and server built in their own bin/Debug/net48.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
        public static readonly string BotExe = Path.Combine(Root, "src", "bin", Configuration, "net48", "TBotTimeManagment.exe");
        public static readonly string ApiExe = Path.Combine(Root, "stubs", "ApiServer", "bin", Configuration, "net48", "ApiServer.exe");

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public Run(string exe, string arguments, string folder, string vkApiUrl = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // This makes Mono write its console in UTF-8, matching the decoding set above; the
            // tests look for Cyrillic text in the output.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            if (vkApiUrl != null)
                info.EnvironmentVariables["VK_API_URL"] = vkApiUrl;
            process = Process.Start(info);
            process.OutputDataReceived += Received;
            process.ErrorDataReceived += Received;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Received(object sender, DataReceivedEventArgs e)
        {
            // A null line marks the end of a stream. The lock is needed because both streams feed
            // one buffer from their own threads while a test reads Output.
            if (e.Data != null)
                lock (output)
                    output.AppendLine(e.Data);
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public void Type(params string[] lines)
        {
            foreach (var line in lines)
                process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// done is given all output since the start, so text printed by an earlier step satisfies
        /// it at once. It is polled every 200 ms until the deadline, and then the test fails with
        /// the output so far.
        /// </summary>
        public void WaitFor(Func<string, bool> done, int seconds = 150)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done(Output))
            {
                Assert.True(DateTime.Now < end, "Timed out; the output so far:\n" + Output);
                Thread.Sleep(200);
            }
        }

        public int WaitForExit(int seconds = 150)
        {
            // The call without a timeout also waits for the redirected streams to be drained, so
            // Output is complete when the exit code is returned.
            Assert.True(process.WaitForExit(seconds * 1000), "Still running; the output so far:\n" + Output);
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }

        static string FindRoot(string folder)
        {
            while (!File.Exists(Path.Combine(folder, "TBotTimeManagment.slnx")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "tbot-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// The stand-in server (stubs/ApiServer) on a free port, with a copy of the sample data whose
    /// wall.json points at this port.
    /// </summary>
    public class StandIn : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly string Data = Run.NewFolder();
        public readonly string Url;
        readonly Run run;

        public StandIn()
        {
            Url = "http://127.0.0.1:" + Port;
            foreach (var file in Directory.GetFiles(Path.Combine(Run.Root, "stubs", "data")))
                File.Copy(file, Path.Combine(Data, Path.GetFileName(file)));
            // Both posts belong to owner -100, which Sample.Settings uses as VKGroupId; the server
            // sorts newest first, so the later-dated photo post comes first.
            WriteWall(Post(1, 1765000000, "Старый пост", false), Post(2, 1765600000, "Пост группы с фото", true));
            // The server gets a working folder of its own, where it saves each sent photo as
            // <message_id>.png.
            run = new Run(Run.ApiExe, Port + " \"" + Data + "\"", Run.NewFolder());
            run.WaitFor(o => o.Contains("listening"), 30);
        }

        public string Post(int id, long date, string text, bool photo)
        {
            // The photo's url leads back to this server, which answers it with the file of that
            // name under Data.
            var attachments = photo ? "{\"type\":\"photo\",\"photo\":{\"sizes\":[{\"url\":\"" + Url + "/vk-photo.png\"}]}}" : "";
            // The text goes in without JSON escaping, so it must hold no quote or backslash.
            return "{\"id\":" + id + ",\"owner_id\":-100,\"date\":" + date + ",\"text\":\"" + text + "\",\"attachments\":[" + attachments + "]}";
        }

        public void WriteWall(params string[] posts)
        {
            File.WriteAllText(Path.Combine(Data, "wall.json"), "[" + string.Join(",", posts) + "]");
        }

        /// <summary>
        /// The messages it has taken: id, caption or text, and the saved photo's path (null for text).
        /// </summary>
        public List<(int Id, string Text, string Photo)> Sent
        {
            get
            {
                var sent = new List<(int, string, string)>();
                // A line such as "sent message 3 to -100200300 text: noon Wednesday" gives id 3
                // from its third word.
                foreach (var line in run.Output.Split('\n').Where(l => l.StartsWith("sent ")))
                {
                    var id = int.Parse(line.Split(' ')[2]);
                    if (line.StartsWith("sent photo"))
                    {
                        // The caption runs from after " caption: " to the last " file: ", so a
                        // caption holding " file: " still splits at the path. The Trim on the path
                        // drops a '\r' from a CRLF line end.
                        var caption = line.Substring(line.IndexOf(" caption: ") + 10);
                        var file = caption.Substring(caption.LastIndexOf(" file: ") + 7).Trim();
                        sent.Add((id, caption.Substring(0, caption.LastIndexOf(" file: ")), file));
                    }
                    else
                        sent.Add((id, line.Substring(line.IndexOf(" text: ") + 7).TrimEnd('\r'), null));
                }
                return sent;
            }
        }

        public string Output => run.Output;

        public void WaitFor(Func<string, bool> done, int seconds = 150) => run.WaitFor(done, seconds);

        public void Dispose() => run.Dispose();

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port; stopping the listener frees it for
            // the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A working folder for the bot: Settings.xml pointing at the stand-in, and content whose texts
    /// name their folder ("morning Monday").
    /// </summary>
    public static class Sample
    {
        public static readonly string[] Types = { "morning", "noon", "evening", "midnight", "month" };

        public static XmlConfig Settings(StandIn api, string folder)
        {
            // Five types by seven days give 35 folders, each with the same picture and a text
            // naming it, such as "noon Wednesday", which the tests match against the sent texts.
            foreach (var type in Types)
                foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                {
                    var dir = Path.Combine(folder, type + "\\" + day);
                    Directory.CreateDirectory(dir);
                    File.Copy(Path.Combine(Run.Root, "stubs", "content", "post.png"), Path.Combine(dir, "post.png"));
                    File.WriteAllText(Path.Combine(dir, "post.txt"), type + " " + day);
                }
            Directory.CreateDirectory(Path.Combine(folder, "horoscope"));
            File.WriteAllText(Path.Combine(folder, "horoscope", "1.txt"), "Гороскоп для теста");
            // The fiat URL ends in ?q=, so a rate request takes the server's q branch. On the 800
            // x 600 frame, the horoscope cut is 0.8 x 800 by 0.6 x 600, which is 640 x 360.
            return new XmlConfig
            {
                BotToken = "123456:TEST",
                PostChatId = "-100200300",
                BotApiUrl = api.Url,
                ScreenshotFrameSize = new Point(800, 600),
                WatermarkIcoPath = Path.Combine(Run.Root, "stubs", "icon.png"),
                LogoText = "@test_channel",
                VKGroupId = -100,
                MorningPostDirectory = "morning",
                NoonPostDirectory = "noon",
                EveningPostDirectory = "evening",
                MidnightPostDirectory = "midnight",
                MonthPostDirectory = "month",
                HoroscopeUrl = api.Url + "/horoscope.html",
                HoroscopeInfoRect = new ImageCutRectangle(0.1f, 0.25f, 0.8f, 0.6f),
                HoroscopeTextPath = "horoscope",
                CryptoCurrencyUrl = api.Url + "/crypto.html",
                FiatCurrencyUrl = api.Url + "/convert?q=",
                FiatCurrencyDigits = 2,
                CryptoCurrencyInfoRect = new ImageCutRectangle(0.1f, 0.2f, 0.8f, 0.6f)
            };
        }

        public static void Save(XmlConfig config, string folder)
        {
            // File.Create replaces an existing Settings.xml, so a folder can be saved again
            // between two bot runs.
            using (var file = File.Create(Path.Combine(folder, "Settings.xml")))
                new XmlSerializer(typeof(XmlConfig)).Serialize(file, config);
        }

        /// <summary>
        /// A schedule with the given times ("HH:mm:ss") today only.
        /// </summary>
        public static PostTime Today(params DateTime[] times)
        {
            // Only today's weekday gets the times. For example, DateTime.Now.AddSeconds(8) at
            // 14:03:52 becomes "14:04:00".
            var schedule = new PostTime();
            schedule.GetTimeSet(DateTime.Now.DayOfWeek).AddRange(times.Select(t => t.ToString("HH:mm:ss")));
            return schedule;
        }

        public static Run StartBot(StandIn api, string folder)
        {
            return new Run(Run.BotExe, "", folder, api.Url);
        }
    }
}
