/*
 * Holds every setting of the bot as public properties that `XmlSerializer` maps to Settings.xml.
 * `XmlConfigManager.LoadSettings` reads the file into the static `AppConfig`, which all other
 * classes read directly. On a first run with no file, it writes a file of default values and
 * continues with them. `SaveSettings` rewrites the whole file from the current `AppConfig`.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace TBotTimeManagment
{
    [Serializable]
    public class XmlConfig
    {
        // Base settings
        public string BotToken { get; set; }
        /// <summary>
        /// Passed to ChatId as a string, so it can be either a numeric chat id or a channel
        /// username.
        /// </summary>
        public string PostChatId { get; set; }
        /// <summary>
        /// Address of the Bot API server, such as http://localhost:8081; empty means Telegram's own.
        /// </summary>
        public string BotApiUrl { get; set; }

        public string ProxyAdress { get; set; }
        public bool EnableProxy { get; set; }
        /// <summary>
        /// Combined with `ProxyAdress` into a `WebProxy` only when `EnableProxy` is true.
        /// `ProxyLogIn` and `ProxyPassword` become its credentials.
        /// </summary>
        public int ProxyPort { get; set; }
        public string ProxyLogIn { get; set; }
        public string ProxyPassword { get; set; }
        
        /// <summary>
        /// Read as a size: X is the browser width and Y the height. It also scales the click point
        /// and the crop.
        /// </summary>
        public Point ScreenshotFrameSize { get; set; }
        public int ScreenCaptureDelay { get; set; }
        /// <summary>
        /// Loaded from file for each CryptoCurrency image. A missing file throws out of the
        /// screenshot constructor.
        /// </summary>
        public string WatermarkIcoPath { get; set; }
        public string LogoText { get; set; }
        
        // Vk Settings
        public long VKGroupId { get; set; }
        public int VKPostCheckPeriod { get; set; }
        public string VKUserBotProviderLogin { get; set; }
        public string VKUserBotProviderPassword { get; set; }
        public ulong VkAppID { get; set; }
        public bool VkRepostEnable { get; set; }

        //PostTime
        public PostTime MorningPostTime { get; set; }
        public PostTime NoonPostTime { get; set; }
        public PostTime EveningPostTime { get; set; }
        public PostTime MidnightPostTime { get; set; }
        public PostTime MonthPostTime { get; set; }

        //PostDeletePeriod
        public int MorningPostDeletePerod { get; set; }
        public int NoonPostDeletePerod { get; set; }
        public int EveningPostDeletePerod { get; set; }
        public int MidnightPostDeletePerod { get; set; }
        public int MonthPostDeletePeriod { get; set; }

        //Post files dir`s
        public string MorningPostDirectory { get; set; }
        public string NoonPostDirectory { get; set; }
        public string EveningPostDirectory { get; set; }
        public string MidnightPostDirectory { get; set; }
        public string MonthPostDirectory { get; set; }

        //PostEnabled
        public bool MorningPostEnabled { get; set; }
        public bool NoonPostEnabled { get; set; }
        public bool EveningPostEnabled { get; set; }
        public bool MidnightPostEnabled { get; set; }
        public bool MonthPostEnabled { get; set; }

        // Horoscope settings
        public string HoroscopeUrl { get; set; }
        public PostTime HoroscopePostTime { get; set; }
        public bool HoroscopeEnabled { get; set; }
        public int HoroscopeMsgDeletePeriod { get; set; }
        /// <summary>
        /// Fractions of the screenshot size, not pixels, used to crop the image.
        /// </summary>
        public ImageCutRectangle HoroscopeInfoRect { get; set; }
        public string HoroscopeTextPath { get; set; }

        //CryptoCurrency settings
        public string CryptoCurrencyUrl { get; set; }
        /// <summary>
        /// Joined directly with a pair such as USD_RUB and "&amp;compact=y" to form the request
        /// URL, so the value must end where the pair is expected.
        /// </summary>
        public string FiatCurrencyUrl { get; set; }

        /// <summary>
        /// Rounding places for both exchange rates. Math.Round rejects values outside 0 to 15.
        /// </summary>
        public int FiatCurrencyDigits { get; set; }
        public PostTime CryptoCurrencyPostTime { get; set; }
        public bool CryptoCurrencyEnabled { get; set; }
        public int CryptoCurrencyMsgDeletePeriod { get; set; }
        public ImageCutRectangle CryptoCurrencyInfoRect { get; set; }
    }

    public static class XmlConfigManager
    {
        public static readonly string SettingsFile = "Settings.xml";
        /// <summary>
        /// Set by `LoadSettings`. Every other class reads it, so `LoadSettings` must run before any
        /// of them is created.
        /// </summary>
        public static XmlConfig AppConfig { get; private set; }

        public static void LoadSettings()
        {
            Debug.Print("Загрузка конфигурации...");
            try
            {
                if (!File.Exists(SettingsFile))
                {
                    // The defaults are null strings, zeros and false flags, so nothing is enabled
                    // until the written file is edited.
                    AppConfig = new XmlConfig();
                    SaveSettings(true);
                    return;
                }
                // OpenOrCreate only opens here, since the file was just found to exist.
                using (FileStream fs = new FileStream(SettingsFile, FileMode.OpenOrCreate))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(XmlConfig));
                    AppConfig = (XmlConfig)serializer.Deserialize(fs);
                    Debug.Print("Файл конфигурации успешно загружен. Данные инициализированы!");
                }
            }
            catch(Exception e)
            {
                // On any read or parse error the program stops, so AppConfig is never left null.
                Debug.Print("ОШИБКА: Не могу загрузить файл конфигурации!");
                Debug.Print("Ошибка загрузки конфигурации. Ошибка: {0}. Закрытие приложения...", e.Message);
                Console.ReadKey();
                Environment.Exit(0);
            }
        }

        public static void SaveSettings(bool showMsg = false)
        {
            try
            {
                // FileMode.Create truncates an existing file before the whole config is written
                // again. Errors are reported and swallowed, which leaves `AppConfig` unchanged.
                using (FileStream fs = new FileStream(SettingsFile, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(XmlConfig));
                    serializer.Serialize(fs, AppConfig);
                    if (showMsg)
                    {
                        Debug.Print("Файл конфигурации успешно сохранён!");
                    }
                }
            }
            catch
            {
                Debug.Print("ОШИБКА: Не могу сохранить файл конфигурации!");
            }
        }
    }
}
