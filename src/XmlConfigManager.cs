using System;
using System.Xml.Serialization;

namespace TBotTimeManagment
{
    class XmlConfigManager
    {
        public static DataConfig AppConfig { get; private set; }

        /// <summary>
        /// Must run before anything reads AppConfig. On any load error it prints the message, waits
        /// for a key and exits with code 0.
        /// </summary>
        public static void LoadSettings()
        {
            Debug.Print("Загрузка конфигурации...");
            try
            {
                AppConfig = DataConfig.LoadSettings(@"Config\config.xml");
                Debug.Print("Конфигурация успешно загружена!");
            }
            catch(Exception e)
            {
                Debug.Print("Ошибка загрузки конфигурации. Ошибка: {0}. Закрытие приложения...", e.Message);
                Console.ReadKey();
                Environment.Exit(0);
            }
        }
    }
}
