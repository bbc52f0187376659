/*
 * Tests the bot's rules inside this test process. A class fixture saves sample settings into a new
 * working folder, makes that folder the current directory and loads the settings through
 * XmlConfigManager. The tests then call FileContentManager, ApplicationTaskProvider's private
 * ParseTime, TelegramManager and ScrapSiteManager against those settings. All tests share the one
 * loaded AppConfig, and some set a directory or the frame size on it before calling the code that
 * reads it. Messages the bot sends are checked through the fixture's Api record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace TBotTimeManagment.Tests
{
    /// <summary>
    /// The program's own classes in this process, with the settings loaded from a working folder
    /// made for them and the stand-in server as the Bot API.
    /// </summary>
    public class Loaded : IDisposable
    {
        public readonly StandIn Api = new StandIn();
        public readonly string Folder = Run.NewFolder();

        public Loaded()
        {
            Sample.Save(Sample.Settings(Api, Folder), Folder);
            // The current directory is process-wide, so LoadSettings reads from the folder just
            // saved to, and every later test in this process runs from it.
            Directory.SetCurrentDirectory(Folder);
            XmlConfigManager.LoadSettings();
        }

        public void Dispose() => Api.Dispose();
    }

    public class RulesTests : IClassFixture<Loaded>
    {
        readonly Loaded loaded;

        public RulesTests(Loaded loaded)
        {
            this.loaded = loaded;
        }

        [Fact]
        public void GetContentTakesAnImageAndATextOfTheWeekdayFolder()
        {
            // Pointing EveningPostDirectory at a folder that does not exist yet makes the first
            // GetContent return null.
            var config = XmlConfigManager.AppConfig;
            var dir = Path.Combine(loaded.Folder, "cases");
            config.EveningPostDirectory = dir;

            Assert.Null(FileContentManager.GetContent(FileContentManager.ContentType.Evening, DayOfWeek.Friday));

            Directory.CreateDirectory(dir + "\\Friday");
            File.WriteAllText(Path.Combine(dir + "\\Friday", "a.txt"), "text");
            // With only a .txt in the weekday folder, Image is the string "null", not a null
            // reference, and Text stays null, so a text alone fills nothing.
            var textOnly = FileContentManager.GetContent(FileContentManager.ContentType.Evening, DayOfWeek.Friday);
            Assert.Equal("null", textOnly.Image);
            Assert.Null(textOnly.Text);

            // Extensions match case-sensitively: ".PNG" is no image.
            File.WriteAllText(Path.Combine(dir + "\\Friday", "b.PNG"), "");
            Assert.Equal("null", FileContentManager.GetContent(FileContentManager.ContentType.Evening, DayOfWeek.Friday).Image);

            File.WriteAllText(Path.Combine(dir + "\\Friday", "c.jpg"), "");
            var both = FileContentManager.GetContent(FileContentManager.ContentType.Evening, DayOfWeek.Friday);
            // Once c.jpg exists, Image is its full path and Text is the contents of a.txt, while
            // b.PNG is still skipped.
            Assert.Equal(Path.Combine(dir + "\\Friday", "c.jpg"), both.Image);
            Assert.Equal("text", both.Text);
        }

        [Fact]
        public void ScheduleDatesEachWeekdaysTimesOnThatWeekdaysNextDate()
        {
            // The rule shows only on another weekday, so the private ParseTime is called directly.
            var parseTime = typeof(ApplicationTaskProvider).GetMethod("ParseTime", BindingFlags.NonPublic | BindingFlags.Instance);
            var today = DateTime.Today;
            var times = new PostTime();
            // Example with today a Monday: Tuesday 23:59:59 lands on the coming Tuesday, two days
            // ahead less one second, and Monday 00:00:00 has already passed, so it lands seven
            // days ahead.
            times.GetTimeSet(today.AddDays(1).DayOfWeek).Add("23:59:59");
            times.GetTimeSet(today.DayOfWeek).Add("00:00:00");

            // GetUninitializedObject makes an instance without running any constructor; the
            // returned array is indexed by (int)DayOfWeek.
            var lists = (List<DateTime>[])parseTime.Invoke(FormatterServices.GetUninitializedObject(typeof(ApplicationTaskProvider)), new object[] { times });
            // Tomorrow's time, though still ahead today, is tomorrow's; today's time already past is next week's.
            Assert.Equal(today.AddDays(2).AddSeconds(-1), Assert.Single(lists[(int)today.AddDays(1).DayOfWeek]));
            Assert.Equal(today.AddDays(7), Assert.Single(lists[(int)today.DayOfWeek]));
        }

        [Fact]
        public void GetTextContentReadsATxtOfTheFolder()
        {
            var dir = Path.Combine(loaded.Folder, "texts");
            Assert.Null(FileContentManager.GetTextContent(dir));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.md"), "not a text");
            Assert.Null(FileContentManager.GetTextContent(dir));
            File.WriteAllText(Path.Combine(dir, "b.txt"), "the text");
            Assert.Equal("the text", FileContentManager.GetTextContent(dir));
        }

        [Fact]
        public void SendMessageSendsTextOrPhotoAndGivesTheDeletionTime()
        {
            var bot = new TelegramManager(XmlConfigManager.AppConfig.BotToken, XmlConfigManager.AppConfig.PostChatId);
            var at = new DateTime(2026, 1, 2, 3, 4, 5);

            // An empty text with image "null", a null text and a missing photo file each give
            // null, and nothing reaches the Api.
            Assert.Null(bot.SendMessage("", "null").Result);
            Assert.Null(bot.SendMessage(null).Result);
            Assert.Null(bot.SendMessage("caption", Path.Combine(loaded.Folder, "missing.png")).Result);
            Assert.Empty(loaded.Api.Sent);

            var text = bot.SendMessage("just text", "null", at, TimeSpan.FromHours(2)).Result;
            // TimeLeft is the given moment plus the deletion period, here two hours later.
            Assert.Equal(at.AddHours(2), text.TimeLeft);
            var photo = bot.SendMessage("caption", Path.Combine(Run.Root, "stubs", "icon.png")).Result;

            var sent = loaded.Api.Sent;
            // Each sent entry is (Id, Text, Photo); a text-only message has a null Photo.
            Assert.Equal(new[] { (text.PostID, "just text", (string)null) }, sent.Take(1));
            Assert.Equal((photo.PostID, "caption"), (sent[1].Id, sent[1].Text));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Run.Root, "stubs", "icon.png")), File.ReadAllBytes(sent[1].Photo));
        }

        [Fact]
        public void ScreenCutTakesTheRectangleInFractionsOfThePage()
        {
            // Tracing the fractions: 0.5 of the 400-pixel width is 200 and 0.25 of the 200-pixel
            // height is 50, and the sizes are 0.25×400 and 0.5×200, both 100, which matches the
            // red square exactly.
            XmlConfigManager.AppConfig.ScreenshotFrameSize = new Point(400, 200);
            var page = Path.Combine(loaded.Folder, "page.html");
            File.WriteAllText(page, "<body style='margin:0;background:#fff'><div style='position:absolute;left:200px;top:50px;width:100px;height:100px;background:#f00'></div></body>");

            var scrapper = new ScrapSiteManager(new Uri(page).AbsoluteUri, new ImageCutRectangle(0.5f, 0.25f, 0.25f, 0.5f), ScrapSiteManager.ScreenshotEnum.Horoscope, 0);
            Assert.Equal(new Size(100, 100), scrapper.Result.Size);
            // Red at all four corners shows that the cut neither shifted nor stretched.
            foreach (var point in new[] { new Point(0, 0), new Point(99, 0), new Point(0, 99), new Point(99, 99) })
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), scrapper.Result.GetPixel(point.X, point.Y));
        }
    }
}
