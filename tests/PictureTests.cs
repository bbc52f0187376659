using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace TBotTimeManagment.Tests
{
    /// <summary>
    /// One bot run with the crypto and horoscope pictures due a few seconds after the start.
    /// </summary>
    public class PictureRun : IDisposable
    {
        public readonly StandIn Api = new StandIn();
        public readonly Run Bot;

        public PictureRun()
        {
            var folder = Run.NewFolder();
            var config = Sample.Settings(Api, folder);
            config.CryptoCurrencyEnabled = config.HoroscopeEnabled = true;
            config.CryptoCurrencyPostTime = config.HoroscopePostTime = Sample.Today(DateTime.Now.AddSeconds(8));
            config.CryptoCurrencyMsgDeletePeriod = config.HoroscopeMsgDeletePeriod = 1;
            Sample.Save(config, folder);
            Bot = Sample.StartBot(Api, folder);
            // The predicate ignores its argument and parses the server output afresh each time;
            // the long wait leaves room for two chromium screenshots.
            Api.WaitFor(o => Api.Sent.Count == 2, 180);
            Bot.Type("getToDelete");
            Bot.WaitFor(o => o.Contains("Horoscope ["));
        }

        public void Dispose()
        {
            Bot.Dispose();
            Api.Dispose();
        }
    }

    public class PictureTests : IClassFixture<PictureRun>
    {
        readonly PictureRun run;

        public PictureTests(PictureRun run)
        {
            this.run = run;
        }

        [Fact]
        public void CryptoPictureIsThePagesCutWithTheHeaderStripAbove()
        {
            // First and Last follow the order the server logged, with the crypto photo ahead of
            // the horoscope.
            var post = run.Api.Sent.First();
            Assert.Equal("", post.Text);
            using (var picture = new Bitmap(post.Photo))
            {
                // 0.8 x 0.6 of the 800 x 600 page, and a strip a tenth of the cut's height above it.
                Assert.Equal(new Size(640, 396), picture.Size);
            }
            Assert.Contains("Crypto [id = " + post.Id + "]", run.Bot.Output);
        }

        [Fact]
        public void HoroscopePictureIsThePagesCutWithATextFromTheFolder()
        {
            var post = run.Api.Sent.Last();
            Assert.Equal("Гороскоп для теста", post.Text);
            using (var picture = new Bitmap(post.Photo))
                Assert.Equal(new Size(640, 360), picture.Size);
            Assert.Contains("Horoscope [id = " + post.Id + "]", run.Bot.Output);
        }
    }
}
