/*
 * Drives the bot's scheduled posting. The constructor starts a 30-second timer, reloads the
 * pending deletions saved in Links.bin and builds one ApplicationTask for each enabled config
 * section. Each task wraps a method here that fetches content and sends it through Program.TBot.
 * Every tick walks the tasks. A scheduled task fires once a slot in today's list has passed, and
 * its schedule is then rebuilt; an unscheduled periodical one runs on every tick. Links of
 * deletable posts join PostsToDelete, which the tick then sweeps for expired posts and saves; the
 * same list object serialises the ticks with the console test and listing methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace TBotTimeManagment
{
    class ApplicationTaskProvider
    {
        /// <summary>
        /// Relative path, so it resolves against the working directory; holds the pending deletions
        /// between runs.
        /// </summary>
        private const string PostLinksPath = "Links.bin";
        /// <summary>
        /// Scrape results are written here before sending and overwritten on every run.
        /// </summary>
        private const string CryptoImgPath = @"Data\LastCrypto.png";
        private const string HoroscopeImgPath = @"Data\LastHoroscope.png";
        /// <summary>
        /// System.Timers.Timer raises Elapsed on pool threads, and a slow tick could overlap the
        /// next one, which is why MainTimer_Elapsed locks.
        /// </summary>
        private Timer MainTimer;
        private List<ApplicationTask> Tasks;
        /// <summary>
        /// Posts waiting for deletion, and also the lock object shared by the tick and the public
        /// methods.
        /// </summary>
        private List<PostLink> PostsToDelete;

        public ApplicationTaskProvider()
        {
            MainTimer = new Timer();
            // 30 000 ms, so a slot is noticed up to about 30 s after its time, and a fired time is
            // usually some seconds past its slot.
            MainTimer.Interval = 30000d;
            MainTimer.Elapsed += MainTimer_Elapsed;
            MainTimer.Start();
            // Restores deletions from a previous run, so posts sent before a restart still expire.
            PostsToDelete = LoadLinks();
            Tasks = new List<ApplicationTask>();
            InitializeTasks();
        }

        /// <summary>
        /// Each enabled section becomes one task. Its delete period from config is read as whole
        /// hours, so 6 gives a post that lives six hours. The PostTime is kept on the task so the
        /// schedule can be rebuilt after each run.
        /// </summary>
        private void InitializeTasks()
        {
            Debug.Print("Начинаю инициализацию задач...");
            if(XmlConfigManager.AppConfig.MorningPostEnabled)
            {
                var morningTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.MorningPostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.MorningPostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.MorningPostDeletePerod, 0, 0),
                    Task = MorningTask,
                    IsPeriodical = false
                };
                Tasks.Add(morningTask);
                Debug.Print("# Утренний пост инициализирован.");
            }
            if(XmlConfigManager.AppConfig.NoonPostEnabled)
            {
                var noonTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.NoonPostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.NoonPostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.NoonPostDeletePerod, 0, 0),
                    Task = NoonTask,
                    IsPeriodical = false
                };
                Tasks.Add(noonTask);
                Debug.Print("# Дневной пост инициализирован.");
            }
            if(XmlConfigManager.AppConfig.EveningPostEnabled)
            {
                var eveningTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.EveningPostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.EveningPostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.EveningPostDeletePerod, 0, 0),
                    Task = EveningTask,
                    IsPeriodical = false
                };
                Tasks.Add(eveningTask);
                Debug.Print("# Вечерний пост инициализирован.");
            }
            if(XmlConfigManager.AppConfig.MidnightPostEnabled)
            {
                var midnightTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.MidnightPostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.MidnightPostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.MidnightPostDeletePerod, 0, 0),
                    Task = MidnightTask,
                    IsPeriodical = false
                };
                Tasks.Add(midnightTask);
                Debug.Print("# Ночной пост инициализирован.");
            }
            if (XmlConfigManager.AppConfig.MonthPostEnabled)
            {
                // Marked periodical, but because it has a schedule the tick runs it only at its
                // slots; MonthTask itself decides whether to send.
                var monthTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.MonthPostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.MonthPostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.MonthPostDeletePeriod, 0, 0),
                    Task = MonthTask,
                    IsPeriodical = true
                };
                Tasks.Add(monthTask);
                Debug.Print("# Месячный пост инициализирован.");
            }
            if (XmlConfigManager.AppConfig.CryptoCurrencyEnabled)
            {
                var cryptoTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.CryptoCurrencyPostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.CryptoCurrencyPostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.CryptoCurrencyMsgDeletePeriod, 0, 0),
                    Task = CryptoTask,
                    IsPeriodical = false
                };
                Tasks.Add(cryptoTask);
                Debug.Print("# Пост с курсами валют инициализирован.");
            }
            if(XmlConfigManager.AppConfig.HoroscopeEnabled)
            {
                var horoscopeTask = new ApplicationTask()
                {
                    DeletePost = true,
                    PostTime = XmlConfigManager.AppConfig.HoroscopePostTime,
                    ExecuteTime = ParseTime(XmlConfigManager.AppConfig.HoroscopePostTime),
                    PostLiveTime = new TimeSpan(XmlConfigManager.AppConfig.HoroscopeMsgDeletePeriod, 0, 0),
                    Task = HoroscopeTask,
                    IsPeriodical = false
                };
                Tasks.Add(horoscopeTask);
                Debug.Print("# Пост с гороскопом инициализирован.");
            }
            if(XmlConfigManager.AppConfig.VkRepostEnable)
            {
                // No schedule and periodical, so the tick calls VkTask on every pass, about every
                // 30 s; its posts are not queued for deletion and its live time is zero.
                ApplicationTask vkGroupTask = new ApplicationTask()
                {
                    DeletePost = false,
                    ExecuteTime = null,
                    PostLiveTime = new TimeSpan(0, 0, 0),
                    Task = VkTask,
                    IsPeriodical = true
                };
                Tasks.Add(vkGroupTask);
                Debug.Print("# Репост из группы Vk(id = {0}) инициализирован.", XmlConfigManager.AppConfig.VKGroupId);
            }
            Debug.Print("Задачи инициализированы.");
        }

        /// <summary>
        /// Picks content for today's weekday and sends it with the slot time and live time; the
        /// returned link is labelled for logs and Links.bin. When today's folder is missing,
        /// GetContent returns null and the exception from reading it lands in the tick's catch,
        /// which logs it and skips the post.
        /// </summary>
        private async Task<PostLink> MorningTask(TimeSpan span, DateTime? time)
        {
            var content = FileContentManager.GetContent(FileContentManager.ContentType.Morning, DateTime.Now.DayOfWeek);
            PostLink link = await Program.TBot.SendMessage(content.Text, content.Image, time, span);
            link.Name = "Morning";
            return link;
        }

        /// <summary>
        /// Same steps as MorningTask, with the noon folder and label.
        /// </summary>
        private async Task<PostLink> NoonTask(TimeSpan span, DateTime? time)
        {
            var content = FileContentManager.GetContent(FileContentManager.ContentType.Noon, DateTime.Now.DayOfWeek);
            PostLink link = await Program.TBot.SendMessage(content.Text, content.Image, time, span);
            link.Name = "Noon";
            return link;
        }

        private async Task<PostLink> EveningTask(TimeSpan span, DateTime? time)
        {
            var content = FileContentManager.GetContent(FileContentManager.ContentType.Evening, DateTime.Now.DayOfWeek);
            PostLink link = await Program.TBot.SendMessage(content.Text, content.Image, time, span);
            link.Name = "Evening";
            return link;
        }
        
        private async Task<PostLink> MidnightTask(TimeSpan span, DateTime? time)
        {
            var content = FileContentManager.GetContent(FileContentManager.ContentType.Midnight, DateTime.Now.DayOfWeek);
            PostLink link = await Program.TBot.SendMessage(content.Text, content.Image, time, span);
            link.Name = "Midnight";
            return link;
        }

        /// <summary>
        /// Runs at every slot but sends only on the last day of the month: on 30 April, DaysInMonth
        /// gives 30, which equals the day. On other days it returns null, and the tick logs that as
        /// a post without a link.
        /// </summary>
        private async Task<PostLink> MonthTask(TimeSpan span, DateTime? time)
        {
            if (DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month) == DateTime.Now.Day)
            {
                var content = FileContentManager.GetContent(FileContentManager.ContentType.Month, DateTime.Now.DayOfWeek);
                var link = await Program.TBot.SendMessage(content.Text, content.Image, time, span);
                link.Name = "Month";
                return link;
            }
            return null;
        }

        /// <summary>
        /// Screenshots the configured page into CryptoImgPath and sends that image with no text;
        /// the browser is closed after the send.
        /// </summary>
        private async Task<PostLink> CryptoTask(TimeSpan span, DateTime? time)
        {
            var scrapper = new ScrapSiteManager(
                XmlConfigManager.AppConfig.CryptoCurrencyUrl,
                XmlConfigManager.AppConfig.CryptoCurrencyInfoRect,
                ScrapSiteManager.ScreenshotEnum.CryptoCurrency, 6000, true);
            scrapper.Result.Save(CryptoImgPath);
            var link = await Program.TBot.SendMessage(null, CryptoImgPath, time, span);
            link.Name = "Crypto";
            scrapper.CloseBrowser();
            return link;
        }

        /// <summary>
        /// Like CryptoTask, but it adds a random text from the horoscope text folder and passes
        /// null rather than the slot time to SendMessage.
        /// </summary>
        private async Task<PostLink> HoroscopeTask(TimeSpan span, DateTime? time)
        {
            var scrapper = new ScrapSiteManager(
                XmlConfigManager.AppConfig.HoroscopeUrl,
                XmlConfigManager.AppConfig.HoroscopeInfoRect,
                ScrapSiteManager.ScreenshotEnum.Horoscope, 6000, false);
            scrapper.Result.Save(HoroscopeImgPath);
            var link = await Program.TBot.SendMessage(FileContentManager.GetTextContent(XmlConfigManager.AppConfig.HoroscopeTextPath), HoroscopeImgPath, null, span);
            link.Name = "Horoscope";
            scrapper.CloseBrowser();
            return link;
        }

        /// <summary>
        /// Asks VkManager for a wall post; a null reply means nothing to repost, and the tick then
        /// records nothing.
        /// </summary>
        private async Task<PostLink> VkTask(TimeSpan span, DateTime? time)
        {
            var imgTextPair = await Program.VkManager.GetWallPost();
            if (imgTextPair != null)
            {
                var link = await Program.TBot.SendMessage(imgTextPair.Text, imgTextPair.Image, time, span);
                link.Name = "Vk repost";
                return link;
            }
            return null;
        }

        /// <summary>
        /// Runs the tick body on a pool task and blocks until the whole tick is over. The lock on
        /// PostsToDelete keeps a second tick and the console commands out until then.
        /// </summary>
        private void MainTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (PostsToDelete)
            {
                Task.Run(() => _MainTimer_Elapsed(sender, e)).Wait();
            }
        }
        /// <summary>
        /// Phase one runs the due tasks, phase two deletes expired posts, and the list is then
        /// saved on every tick.
        /// </summary>
        private async Task _MainTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            foreach (ApplicationTask tsk in Tasks)
            {
                // Scheduled task: only the list for today's weekday is checked, indexed Sunday =
                // 0.
                if(tsk.ExecuteTime != null)
                {
                    DateTime? t = IsTime(tsk.ExecuteTime[(int)DateTime.Now.DayOfWeek]);
                    PostLink link;
                    if (t != null)
                    {
                        try
                        {
                            // The slot time found by IsTime and the configured live time are
                            // handed to the task.
                            link = await tsk.Task(tsk.PostLiveTime, t);
                        }
                        catch (Exception ex)
                        {
                            Debug.Print("\r\n  (!)Пост не опубликован из-за ошибки: {0}", ex.Message);
                            // continue skips the link handling, but the language still runs the
                            // finally block first.
                            continue;
                        }
                        finally
                        {
                            // Rebuilding the schedule, after a failure too, moves every time already
                            // past today to next week, so this slot does not fire again on the next
                            // tick. A 09:00 slot run at 09:00:20 becomes 09:00 in a week.
                            tsk.ExecuteTime = ParseTime(tsk.PostTime);
                        }
                        // Null comes from MonthTask on other days or from a send that returned no
                        // link; nothing is queued then.
                        if(link != null)
                        {
                            if (tsk.DeletePost)
                                PostsToDelete.Add(link);
                            Debug.Print("\r\n  (+)Новый пост добавлен. ID:{0} Время удаления - {1}", link.PostID, link.TimeLeft);
                        }
                        else
                            Debug.Print("\r\n  (+)Новый пост опубликован, однако не может быть удалён автоматически - отсутсвует ссылка на объект!");
                    }
                }
                else if(tsk.IsPeriodical)
                {
                    // Unscheduled periodical task: it runs with no slot time, and any exception is
                    // swallowed so that one failing source does not stop the rest of the tick.
                    PostLink link = null;
                    try
                    {
                        link = await tsk.Task(tsk.PostLiveTime, null);
                    }
                    catch { continue; }
                    if(link != null)
                    {
                        if (tsk.DeletePost)
                            PostsToDelete.Add(link);
                        Debug.Print("\r\n  (+)Новый пост добавлен. ID:{0} Удалятся не будет", link.PostID);
                    }
                }
            }
            // Expired entries are deleted and set to null rather than removed, which keeps the
            // indices valid during the loop; RemoveAll then compacts the list.
            for(int i = 0; i < PostsToDelete.Count; i++)
            {
                if(PostsToDelete[i] != null)
                {
                    // A link due at 12:00 is deleted by the first tick at or after 12:00, up to
                    // about 30 s later.
                    if (DateTime.Now >= PostsToDelete[i].TimeLeft)
                    {
                        Program.TBot.DeleteMessage(PostsToDelete[i].PostID);
                        Debug.Print("\r\n  (-)Пост удалён. ID:{0}", PostsToDelete[i].PostID);
                        PostsToDelete[i] = null;
                    }
                }
            }
            PostsToDelete.RemoveAll(x => x == null);
            // Saved on every tick, so the file follows the list as it stood after the last tick.
            SaveLinks(PostsToDelete);
        }

        /// <summary>
        /// DateTime.Parse puts each time string on today's date; it is moved to the next date of its
        /// weekday, and times already past today roll to next week. On a Monday at 10:00, Monday's
        /// "09:00" becomes next Monday 09:00, "18:00" stays today 18:00, and Tuesday's "08:00" is
        /// tomorrow 08:00.
        /// </summary>
        private List<DateTime>[] ParseTime(PostTime times)
        {
            // Seven lists indexed by (int)DayOfWeek, Sunday first, which matches the lookup in the
            // tick.
            List<DateTime>[] listArray = new List<DateTime>[7];
            foreach(DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                List<DateTime> list = new List<DateTime>();
                foreach(var t in times.GetTimeSet(day))
                {
                    // The offset is (day − today + 7) % 7. On a Friday (5), Monday (1) gives (1 −
                    // 5 + 7) % 7 = 3, so three days ahead.
                    DateTime temp = DateTime.Parse(t).AddDays(((int)day - (int)DateTime.Now.DayOfWeek + 7) % 7);
                    if (temp < DateTime.Now)
                        temp = temp.AddDays(7d);
                    list.Add(temp);
                }
                listArray[(int)day] = list;
            }
            return listArray;
        }

        /// <summary>
        /// Returns the first entry already reached, or null. Only one slot fires per run, because
        /// the rebuild after it pushes every other passed slot of today to next week.
        /// </summary>
        private DateTime? IsTime(List<DateTime> times)
        {
            foreach(var t in times)
            {
                if(DateTime.Now >= t)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Reads an int32 count, then for each record an int32 id, an int64 DateTime.ToBinary value
        /// and a length-prefixed name. Any read error leaves the returned list empty.
        /// </summary>
        private List<PostLink> LoadLinks()
        {
            List<PostLink> list = new List<PostLink>();
            try
            {
                // OpenOrCreate makes an empty file on the first start; reading the count then
                // throws, and the catch keeps the list empty.
                using (FileStream fstream = new FileStream(PostLinksPath, FileMode.OpenOrCreate))
                using (BinaryReader reader = new BinaryReader(fstream))
                {
                    List<PostLink> loaded = new List<PostLink>();
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        int postId = reader.ReadInt32();
                        DateTime timeLeft = DateTime.FromBinary(reader.ReadInt64());
                        string name = reader.ReadString();
                        loaded.Add(new PostLink(postId, timeLeft) { Name = name });
                    }
                    // Assigned only after every record is read, so a truncated file yields an
                    // empty list rather than a partial one.
                    list = loaded;
                }
            }
            catch{}
            return list;
        }

        /// <summary>
        /// Writes the layout LoadLinks reads, in the same order; the two methods must change
        /// together.
        /// </summary>
        private void SaveLinks(List<PostLink> list)
        {
            using (FileStream fstream = new FileStream(PostLinksPath, FileMode.OpenOrCreate))
            using (BinaryWriter writer = new BinaryWriter(fstream))
            {
                // Nulls are skipped so the written count matches the records that follow.
                var links = list.Where(x => x != null).ToList();
                writer.Write(links.Count);
                foreach (var link in links)
                {
                    writer.Write(link.PostID);
                    writer.Write(link.TimeLeft.ToBinary());
                    // A null name is stored as an empty string and loads back as one.
                    writer.Write(link.Name ?? "");
                }
            }
        }

        public void SaveState()
        {
            // The lock keeps a tick from changing the list while it is written.
            lock (PostsToDelete)
                SaveLinks(PostsToDelete);
        }

        public void GetToDelete()
        {
            // A test post that could not be sent leaves a null entry until the next tick.
            lock (PostsToDelete)
                foreach(var link in PostsToDelete.Where(x => x != null))
                {
                    // The remaining time turns negative for a post that is overdue but not yet
                    // swept by a tick.
                    Console.WriteLine("\t {0} [id = {1}] время удаления: {2} ({3})", link.Name, link.PostID, link.TimeLeft, link.TimeLeft- DateTime.Now);
                }
        }

        public void TestContentPost(FileContentManager.ContentType content, DayOfWeek day)
        {
            // Sends the chosen folder's content for any weekday, outside the schedule, with a
            // one-minute lifetime so a later tick deletes it; .Result blocks the console until the
            // send ends.
            var c = FileContentManager.GetContent(content, day);
            // Nothing is sent when the folder is missing.
            if (c != null)
                lock (PostsToDelete)
                    PostsToDelete.Add(Program.TBot.SendMessage(c.Text, c.Image, null, new TimeSpan(0, 1, 0)).Result);
        }

        public void TestHoroscope(bool full = false)
        {
            if(full)
            {
                // With full set, ScreenshotEnum.Default is used instead of Horoscope, with the
                // same URL and rectangle; the help text calls this a full snapshot for working out
                // the config values.
                var fullScrapper = new ScrapSiteManager(
                  XmlConfigManager.AppConfig.HoroscopeUrl,
                  XmlConfigManager.AppConfig.HoroscopeInfoRect,
                  ScrapSiteManager.ScreenshotEnum.Default, 6000, false);
                fullScrapper.Result.Save("test_horoscope.png");
                fullScrapper.CloseBrowser();
                lock (PostsToDelete) PostsToDelete.Add(Program.TBot.SendMessage(FileContentManager.GetTextContent(XmlConfigManager.AppConfig.HoroscopeTextPath), "test_horoscope.png", null, new TimeSpan(0, 1, 0)).Result);
                return;
            }
            var scrapper = new ScrapSiteManager(
                XmlConfigManager.AppConfig.HoroscopeUrl,
                XmlConfigManager.AppConfig.HoroscopeInfoRect,
                ScrapSiteManager.ScreenshotEnum.Horoscope, 6000, false);
            scrapper.Result.Save("test_horoscope.png");
            scrapper.CloseBrowser();
            // Both branches save to test_horoscope.png and queue the post for deletion after one
            // minute.
            lock (PostsToDelete) PostsToDelete.Add(Program.TBot.SendMessage(FileContentManager.GetTextContent(XmlConfigManager.AppConfig.HoroscopeTextPath), "test_horoscope.png", null, new TimeSpan(0, 1, 0)).Result);
        }

        public void TestCrypto(bool full = false)
        {
            if (full)
            {
                // Mirrors TestHoroscope for the currency page, but sends the image with no text.
                var fullScrapper = new ScrapSiteManager(
                  XmlConfigManager.AppConfig.CryptoCurrencyUrl,
                  XmlConfigManager.AppConfig.CryptoCurrencyInfoRect,
                  ScrapSiteManager.ScreenshotEnum.Default, 6000, true);
                fullScrapper.Result.Save("test_crypto.png");
                fullScrapper.CloseBrowser();
                lock (PostsToDelete) PostsToDelete.Add(Program.TBot.SendMessage(null, "test_crypto.png", null, new TimeSpan(0, 1, 0)).Result);// 1 мин = 0.016666666666666666 ч
                return;
            }
            var scrapper = new ScrapSiteManager(
                XmlConfigManager.AppConfig.CryptoCurrencyUrl,
                XmlConfigManager.AppConfig.CryptoCurrencyInfoRect,
                ScrapSiteManager.ScreenshotEnum.CryptoCurrency, 6000, true);
            scrapper.Result.Save("test_crypto.png");
            scrapper.CloseBrowser();
            lock (PostsToDelete) PostsToDelete.Add(Program.TBot.SendMessage(null, "test_crypto.png", null, new TimeSpan(0, 1, 0)).Result);
        }

        public void VkTest()
        {
            // PrepareTest is called before GetWallPost; if no post comes back, nothing is sent or
            // queued.
            Program.VkManager.PrepareTest();
            var vkPost = Program.VkManager.GetWallPost().Result;
            if(vkPost != null)
                lock (PostsToDelete) PostsToDelete.Add(Program.TBot.SendMessage(vkPost.Text, vkPost.Image, null, new TimeSpan(0, 1, 0)).Result);
        }
    }
}
