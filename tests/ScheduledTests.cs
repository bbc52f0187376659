using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TBotTimeManagment.Tests
{
    /// <summary>
    /// One bot run with the routine, month and VK tasks due a few seconds after the start: the first
    /// 30-second tick fires them. The fixture waits for a second tick too.
    /// </summary>
    public class ScheduledRun : IDisposable
    {
        public readonly StandIn Api = new StandIn();
        public readonly Run Bot;
        public readonly DateTime At = DateTime.Now.AddSeconds(8);
        public readonly int SentInFirstTick;

        public ScheduledRun()
        {
            var folder = Run.NewFolder();
            var config = Sample.Settings(Api, folder);
            config.MorningPostEnabled = config.NoonPostEnabled = config.EveningPostEnabled = config.MidnightPostEnabled = config.MonthPostEnabled = true;
            config.MorningPostTime = config.NoonPostTime = config.EveningPostTime = config.MidnightPostTime = config.MonthPostTime = Sample.Today(At);
            config.MorningPostDeletePerod = 1;
            config.NoonPostDeletePerod = 2;
            config.EveningPostDeletePerod = 3;
            config.MidnightPostDeletePerod = 4;
            config.MonthPostDeletePeriod = 5;
            config.VkRepostEnable = true;
            // The newest post has no text, so the one before it is the one reposted.
            Api.WriteWall(Api.Post(1, 1765000000, "Старый пост", true), Api.Post(2, 1765600000, "Пост группы с фото", true), Api.Post(3, 1765700000, "", true));
            Sample.Save(config, folder);
            Bot = Sample.StartBot(Api, folder);

            // The VK task is the last one of a tick.
            Bot.WaitFor(o => o.Contains("Удалятся не будет"));
            SentInFirstTick = Api.Sent.Count;
            // A newer post with no attachment comes before the second tick.
            Api.WriteWall(Api.Post(2, 1765600000, "Пост группы с фото", true), Api.Post(4, 1765800000, "Текст без вложений", false));
            Bot.Type("getToDelete");
            // Each tick ends by writing Links.bin: wait for the second one to write it.
            var links = Path.Combine(folder, "Links.bin");
            System.Threading.Thread.Sleep(1000);
            var written = File.GetLastWriteTimeUtc(links);
            Bot.WaitFor(o => File.GetLastWriteTimeUtc(links) != written, 60);
        }

        public void Dispose()
        {
            Bot.Dispose();
            Api.Dispose();
        }
    }

    public class ScheduledTests : IClassFixture<ScheduledRun>
    {
        readonly ScheduledRun run;
        readonly string today = DateTime.Now.DayOfWeek.ToString();

        public ScheduledTests(ScheduledRun run)
        {
            this.run = run;
        }

        [Fact]
        public void RoutinePostsGoOutFromTodaysFoldersAndAreDeletedAfterTheirHours()
        {
            var due = DateTime.Parse(run.At.ToString("HH:mm:ss"));
            var names = new[] { "Morning", "Noon", "Evening", "Midnight" };
            for (int i = 0; i < names.Length; i++)
            {
                var post = Assert.Single(run.Api.Sent, s => s.Text == Sample.Types[i] + " " + today);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Run.Root, "stubs", "content", "post.png")), File.ReadAllBytes(post.Photo));
                Assert.Contains(string.Format("{0} [id = {1}] время удаления: {2}", names[i], post.Id, due.AddHours(i + 1)), run.Bot.Output);
            }
        }

        [Fact]
        public void MonthPostGoesOutOnlyOnTheMonthsLastDay()
        {
            var lastDay = DateTime.Now.Day == DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);
            Assert.Equal(lastDay ? 1 : 0, run.Api.Sent.Count(s => s.Text == "month " + today));
        }

        [Fact]
        public void NewestVkPostWithTextIsRepostedOnceWithItsPhotoIfAnyAndNotDeleted()
        {
            var post = Assert.Single(run.Api.Sent, s => s.Text.StartsWith("Пост группы") || s.Text.StartsWith("Старый"));
            Assert.Equal("Пост группы с фото", post.Text);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Run.Root, "stubs", "data", "vk-photo.png")), File.ReadAllBytes(post.Photo));
            Assert.DoesNotContain("[id = " + post.Id + "]", run.Bot.Output);
            Assert.Equal(run.SentInFirstTick + 1, run.Api.Sent.Count);
            var added = run.Api.Sent.Last();
            Assert.Equal(("Текст без вложений", (string)null), (added.Text, added.Photo));
        }
    }
}
