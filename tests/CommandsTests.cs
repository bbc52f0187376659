using System.Drawing;
using System.Linq;
using Xunit;

namespace TBotTimeManagment.Tests
{
    public class CommandsTests
    {
        [Fact]
        public void TestCommandsPostWhatTheyNameForAMinuteAndRejectBadInput()
        {
            var folder = Run.NewFolder();
            using (var api = new StandIn())
            {
                Sample.Save(Sample.Settings(api, folder), folder);
                // Thursday's month folder is missing, Friday's has no image: neither sends, nor stops the bot.
                System.IO.Directory.Delete(System.IO.Path.Combine(folder, "month\\Thursday"), true);
                System.IO.File.Delete(System.IO.Path.Combine(folder, "month\\Friday", "post.png"));
                using (var bot = Sample.StartBot(api, folder))
                {
                    bot.Type("cls",
                        "test:Routine", "4", "4", "test:Routine", "5", "4", "getToDelete",
                        "test:Routine", "x", "7", "3", "9", "3", "3",
                        "test:Horoscope", "maybe",
                        "test:Horoscope", "false",
                        "test:Crypto", "true",
                        "test:Vk",
                        "getToDelete", "exit");
                    Assert.Equal(0, bot.WaitForExit(150));
                    // Split yields one more piece than there are matches, so three refusals give
                    // four pieces and a count of 3.
                    Assert.Equal(3, bot.Output.Split(new[] { "Неверный аргумент!" }, System.StringSplitOptions.None).Length - 1);
                    Assert.Contains("Неверное значение!", bot.Output);

                    var sent = api.Sent;
                    // The order is the order of the server's "sent" lines; an empty caption,
                    // whether missing or blank, reads back through Sent as an empty text.
                    Assert.Equal(new[] { "noon Wednesday", "Гороскоп для теста", "", "Пост группы с фото" }, sent.Select(s => s.Text));
                    using (var horoscope = new Bitmap(sent[1].Photo))
                        Assert.Equal(new Size(640, 360), horoscope.Size);
                    // This photo keeps the whole 800 x 600 frame from Sample.Settings, while the
                    // horoscope above is cut to 0.8 x 0.6 of it.
                    using (var crypto = new Bitmap(sent[2].Photo))
                        Assert.Equal(new Size(800, 600), crypto.Size);
                    // Each lives a minute: less than that is left when the list is shown.
                    foreach (var post in sent)
                        Assert.Matches(@"\[id = " + post.Id + @"\] время удаления: .* \(00:00:\d\d", bot.Output);
                }
            }
        }
    }
}
