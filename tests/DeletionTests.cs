using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TBotTimeManagment.Tests
{
    /// <summary>
    /// A test post made in one run, kept in Links.bin across a restart and deleted by the second
    /// run when its minute is over. The second run also has a morning post at a time already past.
    /// </summary>
    public class DeletionRun : IDisposable
    {
        public readonly StandIn Api = new StandIn();
        public readonly string Folder = Run.NewFolder();
        public readonly string FirstList, SecondList, ListAfterDeletion, SecondOutput;

        public DeletionRun()
        {
            var config = Sample.Settings(Api, Folder);
            Sample.Save(config, Folder);
            using (var bot = Sample.StartBot(Api, Folder))
            {
                bot.Type("test:Routine", "1", "0", "getToDelete", "exit");
                bot.WaitForExit(60);
                FirstList = ListedPosts(bot.Output);
            }

            config.MorningPostEnabled = true;
            config.MorningPostTime = Sample.Today(DateTime.Now.AddMinutes(-1));
            // A noon post due on the first tick, with today's folder missing.
            config.NoonPostEnabled = true;
            config.NoonPostTime = Sample.Today(DateTime.Now.AddSeconds(5));
            Directory.Delete(Path.Combine(Folder, "noon\\" + DateTime.Now.DayOfWeek), true);
            Sample.Save(config, Folder);
            using (var bot = Sample.StartBot(Api, Folder))
            {
                bot.Type("getToDelete");
                bot.WaitFor(o => o.Contains("[id = "), 30);
                SecondList = ListedPosts(bot.Output);
                Api.WaitFor(o => o.Contains("deleted message"), 120);
                // The tick that deleted the post writes the shorter list afterwards.
                System.Threading.Thread.Sleep(1000);
                bot.Type("getToDelete", "exit");
                bot.WaitForExit(60);
                ListAfterDeletion = ListedPosts(bot.Output.Substring(bot.Output.LastIndexOf("*** Посты на удаление ***")));
                SecondOutput = bot.Output;
            }
        }

        static string ListedPosts(string output)
        {
            // Each line shows the time left at that moment in brackets: leave it out.
            return string.Join("\n", output.Split('\n').Where(l => l.Contains("[id = ")).Select(l => l.Substring(0, l.LastIndexOf('('))));
        }

        public void Dispose()
        {
            Api.Dispose();
        }
    }

    public class DeletionTests : IClassFixture<DeletionRun>
    {
        readonly DeletionRun run;

        public DeletionTests(DeletionRun run)
        {
            this.run = run;
        }

        [Fact]
        public void PendingPostsOutliveARestartAndAreDeletedWhenTheirTimeComes()
        {
            var post = Assert.Single(run.Api.Sent);
            Assert.Equal("morning Monday", post.Text);
            Assert.Contains("[id = " + post.Id + "]", run.FirstList);
            Assert.Equal(run.FirstList, run.SecondList);
            Assert.Contains("deleted message " + post.Id, run.Api.Output);
            Assert.Equal("", run.ListAfterDeletion);
        }

        [Fact]
        public void TimeAlreadyPastTodayDoesNotFire()
        {
            // The second run had two ticks or more before the deletion, and sent nothing.
            Assert.Single(run.Api.Sent);
        }

        [Fact]
        public void AFailedPostIsReportedOnceAndTheBotGoesOn()
        {
            // The noon post failed on the first tick; the bot went on to the deletion, and did not try the slot again.
            Assert.Single(run.SecondOutput.Split('\n'), l => l.Contains("(!)Пост не опубликован из-за ошибки"));
        }
    }
}
