/*
 * Runs the bot executable in a new folder and checks how it starts up. With no settings, it writes
 * a default Settings.xml and Links.bin, answers commands and exits with code 0 on "exit". With
 * settings that are not XML, it prints the load error and ends.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace TBotTimeManagment.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutSettingsItWritesTheDefaultFileAnswersCommandsAndEndsOnExit()
        {
            var folder = Run.NewFolder();
            using (var bot = new Run(Run.BotExe, "", folder))
            {
                bot.Type("help", "getToDelete", "unknown", "exit");
                Assert.Equal(0, bot.WaitForExit(60));
                // The help line has to appear exactly twice, so answering 'help' is not the only
                // place it is printed.
                Assert.Equal(2, bot.Output.Split('\n').Count(l => l.Contains("'help' - Вызывает справку.")));
                Assert.Contains("*** Посты на удаление ***", bot.Output);
                Assert.Contains("Команда не распознана!", bot.Output);
            }
            using (var file = File.OpenRead(Path.Combine(folder, "Settings.xml")))
                Assert.False(((XmlConfig)new XmlSerializer(typeof(XmlConfig)).Deserialize(file)).VkRepostEnable);
            Assert.True(File.Exists(Path.Combine(folder, "Links.bin")));
        }

        [Fact]
        public void SettingsThatAreNotXmlEndTheProgramWithTheError()
        {
            var folder = Run.NewFolder();
            File.WriteAllText(Path.Combine(folder, "Settings.xml"), "not xml");
            using (var bot = new Run(Run.BotExe, "", folder))
            {
                bot.Type("");
                Assert.Equal(0, bot.WaitForExit(60));
                // The message includes XmlSerializer's own error text.
                Assert.Contains("Ошибка загрузки конфигурации. Ошибка: There is an error in XML document", bot.Output);
                Assert.DoesNotContain("Для управления ботом", bot.Output);
            }
        }
    }
}
