/*
 * Picks random post content from folders laid out per weekday under the directories set in
 * configuration. One image and one text are chosen independently, so any image can pair with any
 * text. No state is kept: each call reads the folder again and creates a new Random.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TBotTimeManagment
{
    /*
     Directory:
     Utro: 
        - Monday
            - random(text + img)
        ..   7 days
     */
    class FileContentManager
    {
        /// <summary>
        /// The order matters: the console test casts 0–4 to this enum, and its prompt lists
        /// morning, evening, night, noon, month in this order.
        /// </summary>
        public enum ContentType { Morning, Evening, Midnight, Noon, Month }

        public static ImgTextPair GetContent(ContentType type, DayOfWeek day)
        {
            var path = "";
            switch (type)
            {
                case ContentType.Evening:
                    path = XmlConfigManager.AppConfig.EveningPostDirectory;
                    break;
                case ContentType.Midnight:
                    path = XmlConfigManager.AppConfig.MidnightPostDirectory;
                    break;
                case ContentType.Morning:
                    path = XmlConfigManager.AppConfig.MorningPostDirectory;
                    break;
                case ContentType.Noon:
                    path = XmlConfigManager.AppConfig.NoonPostDirectory;
                    break;
                case ContentType.Month:
                    path = XmlConfigManager.AppConfig.MonthPostDirectory;
                    break;
            }
            // The day part starts with a backslash, so "Posts\Morning" becomes
            // "Posts\Morning\Monday" on a Monday.
            path += GetDayOfWeekDir(day);
            if (!Directory.Exists(path))
                return null;
            // Extensions are compared with case-sensitive list equality, so ".JPG" or ".Png" files
            // are not picked up.
            var img = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly).Where(s => new List<string> { ".jpg", ".png", ".bmp" }.Contains(System.IO.Path.GetExtension(s)));
            var txt = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly).Where(s => new List<string> { ".txt" }.Contains(System.IO.Path.GetExtension(s)));
            if (img == null || txt == null)
                return null;
            // If either kind of file is missing, the result is a pair whose image is the string
            // "null" and whose text is null, not a null pair.
            if (img.Count() > 0 && txt.Count() > 0)
            {
                Random rnd = new Random();
                var im = img.ElementAt(rnd.Next(img.Count()));
                var te = File.ReadAllText(txt.ElementAt(rnd.Next(txt.Count())));
                return new ImgTextPair(im, te);
            }
            else
                return new ImgTextPair("null", null);
        }
        /// <summary>
        /// Returns the contents of one random .txt file in the folder, or null if the folder is
        /// missing or has no such file.
        /// </summary>
        public static string GetTextContent(string path)
        {
            if (!Directory.Exists(path))
                return null;
            var txt = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly).Where(s => new List<string> { ".txt" }.Contains(System.IO.Path.GetExtension(s)));
            if (txt == null || txt.Count() == 0)
                return null;
            Random rnd = new Random();
            return File.ReadAllText(txt.ElementAt(rnd.Next(txt.Count())));
        }

        private static string GetDayOfWeekDir(DayOfWeek day)
        {
            switch(day)
            {
                case DayOfWeek.Sunday: return @"\Sunday";
                case DayOfWeek.Monday: return @"\Monday";
                case DayOfWeek.Tuesday: return @"\Tuesday";
                case DayOfWeek.Wednesday: return @"\Wednesday";
                case DayOfWeek.Thursday: return @"\Thursday";
                case DayOfWeek.Friday: return @"\Friday";
                case DayOfWeek.Saturday: return @"\Saturday";
                default: return @"\Monday";
            }
        }

        /// <summary>
        /// Image holds a file path and Text holds the message body; either may be absent, as
        /// GetContent shows.
        /// </summary>
        public class ImgTextPair
        {
            public readonly string Image;
            public readonly string Text;
            public ImgTextPair(string img, string txt)
            {
                Image = img;
                Text = txt;
            }
        }
    }
}
