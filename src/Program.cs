/*
 * Console entry point: it loads XML settings, creates the Telegram client, the scheduler and the
 * VK scraper, then reads commands until exit. LoadSettings must run first, because the Telegram
 * client and the scheduler read AppConfig as they are built. TBot and VkManager are static so the
 * scheduler's tasks can reach them through Program. The test commands hand off to the scheduler,
 * which sends a post with a one-minute lifetime.
 */
using System;

namespace TBotTimeManagment
{
    class Program
    {
        public static TelegramManager TBot { get; private set; }
        public static VkScrapper VkManager { get; private set; }
        private static ApplicationTaskProvider AppTasks { get; set; }
        private static void Main(string[] args)
        {
            XmlConfigManager.LoadSettings();
            TBot = new TelegramManager(XmlConfigManager.AppConfig.BotToken, XmlConfigManager.AppConfig.PostChatId);
            AppTasks = new ApplicationTaskProvider();
            VkManager = new VkScrapper();
            Help();
            Readcommands();
        }

        /// <summary>
        /// Reads one line and matches it as exact, case-sensitive text, then calls itself to prompt
        /// again. The test handlers also call Readcommands at their end, so prompting continues
        /// from inside them. Only exit leaves, through Environment.Exit.
        /// </summary>
        private static void Readcommands()
        {
            Console.Write("->");
            var input = Console.ReadLine();
            switch (input)
            {
                case "cls": Console.Clear(); break;
                case "help": Help(); break;
                case "exit": Exit(); break;
                case "test:Routine": TestContentPost(); break;
                case "test:Horoscope": TestHoroscope(); break;
                case "test:Crypto": TestCrypto(); break;
                case "test:Vk": TestVk(); break;
                case "getToDelete": GetToDelete(); break;
                default: Console.WriteLine("Команда не распознана!"); break;
            }
            Readcommands();
        }

        private static void Help()
        {
            Console.WriteLine("\nДля управления ботом есть следующие команды (без скобок):");
            Console.WriteLine("'exit' - Сохранить текущее состояние бота и выйти.");
            Console.WriteLine("'getToDelete' - Выводит список постов, которые будут удалены и оставшееся время.");
            Console.WriteLine("'cls' - Очищает окно консоли.");
            Console.WriteLine("'help' - Вызывает справку.");
            Console.WriteLine("'test:Routine' - Делает тестовый пост (утренний/дневной/вечерний/ночной/месячный).");
            Console.WriteLine("'test:Horoscope' - Делает тестовый полный снимок страницы с гороскопом для удобного расчёта коэффициентов конфигурации.");
            Console.WriteLine("'test:Crypto' - Делает тестовый полный снимок страницы с валютами для удобного расчёта коэффициентов конфигурации.");
            Console.WriteLine("'test:Vk' - Делает тестовый запрос на получение последнего поста из вк в указанной группе.");
        }

        private static void Exit()
        {
            // Saves the pending deletions under the scheduler's lock before the process ends, so
            // they are reloaded from Links.bin on the next start.
            AppTasks.SaveState();
            Environment.Exit(0);
        }

        private static void GetToDelete()
        {
            Console.WriteLine("\r\n *** Посты на удаление ***");
            // An empty message prints just the timestamp prefix, as a header for the list.
            Debug.Print("");
            AppTasks.GetToDelete();
            Console.WriteLine();
        }

        private static void TestHoroscope()
        {
            Console.WriteLine("Тест поста-гороскопа");
            Console.Write("Полный снимок(false - нет/true - да):");
            var strVal = Console.ReadLine();
            bool val = false;
            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case; any other text
                // throws, and the command stops after printing help.
                val = Convert.ToBoolean(strVal);
            }
            catch
            {
                Console.WriteLine("Неверное значение!");
                Help();
                return;
            }
            AppTasks.TestHoroscope(val);
            Console.WriteLine("Пост будет удалён через минуту.");
            Readcommands();
        }

        private static void TestCrypto()
        {
            Console.WriteLine("Тест поста-криптовалют");
            Console.Write("Полный снимок(false - нет/true - да):");
            var strVal = Console.ReadLine();
            bool val = false;
            try
            {
                val = Convert.ToBoolean(strVal);
            }
            catch
            {
                Console.WriteLine("Неверное значение!");
                Help();
                return;
            }
            AppTasks.TestCrypto(val);
            Console.WriteLine("Пост будет удалён через минуту.");
            Readcommands();
        }

        private static void TestContentPost()
        {
            Console.WriteLine("Тест регулярных постов.");
            Console.Write("День недели(0 - 6):");
            // Day is cast to DayOfWeek, so 0 is Sunday and 6 is Saturday.
            if (!int.TryParse(Console.ReadLine(), out int d) || d < 0 || d > 6)
            {
                Console.WriteLine("Неверный аргумент!");
                TestContentPost();
            }
            Console.Write("Тип поста(0 - утро/1 - вечер/2 - ночь/3 - день/4 - месяц):");
            if (!int.TryParse(Console.ReadLine(), out int t) || t < 0 || t > 4)
            {
                Console.WriteLine("Неверный аргумент!");
                TestContentPost();
            }
            // The type number is cast to ContentType in declaration order, which the prompt text
            // mirrors.
            AppTasks.TestContentPost((FileContentManager.ContentType)t, (DayOfWeek)d);
            Console.WriteLine("Пост будет удалён через минуту.");
            Readcommands();
        }

        private static void TestVk()
        {
            Console.WriteLine("Тест Вк постов.");
            // No input is read; the scheduler fetches and sends the post itself.
            AppTasks.VkTest();
            Console.WriteLine("Пост будет удалён через минуту.");
            Readcommands();
        }
    }
}
