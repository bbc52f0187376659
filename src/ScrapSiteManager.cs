/*
 * Loads a web page in an offscreen Chromium browser and turns it into a bitmap in `Result`. The
 * constructor does all the work and blocks. It waits a fixed delay and may click near the bottom
 * centre of the page. It then takes a screenshot and processes it according to the mode. Default
 * keeps the whole shot. Horoscope crops it to a fractional rectangle. CryptoCurrency crops it and
 * adds a header strip with the date and time, two fiat exchange rates fetched as JSON, a watermark
 * icon and logo text. After construction, `ScaleImage` reads `Result`, and `CloseBrowser` releases
 * the browser.
 */
using CefSharp;
using CefSharp.OffScreen;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;

namespace TBotTimeManagment
{
    class ScrapSiteManager
    {
        /// <summary>
        /// Holds the current image. The crop and compose stages dispose the bitmap they replace, so
        /// callers should read it only after the constructor returns.
        /// </summary>
        public Bitmap Result;

        private ChromiumWebBrowser Browser;
        private ImageCutRectangle SnapShotRect;
        private ScreenshotEnum ScreenType;
        private int ScreenDelay;
        private string Url;

        public enum ScreenshotEnum
        {
            Default,
            CryptoCurrency,
            Horoscope
        }

        public ScrapSiteManager(string url, ImageCutRectangle snapShotRect, ScreenshotEnum screenType = ScreenshotEnum.Default, int screenDelay = 6000, bool makeClick = false)
        {
            ScreenType = screenType;
            SnapShotRect = snapShotRect;
            ScreenDelay = screenDelay;
            Url = url;

            Browser = new ChromiumWebBrowser(url);
            // The configured Point becomes the viewport size, with X as width and Y as height.
            // Both the screenshot and the click point scale with it.
            Browser.Size = new Size(XmlConfigManager.AppConfig.ScreenshotFrameSize);
            StartSnap(makeClick);
        }

        private void StartSnap(bool click = false)
        {
            Debug.Print("Начат захват изображения с ресурса {0}...", Url);
            // A fixed wait for the page to render. With the default 6000 ms and a click requested,
            // the total wait before the shot is 12000 ms.
            Task.Delay(ScreenDelay).Wait();

            if (click)
            {
                Task.Delay(ScreenDelay).Wait();
                //изменяем координаты клика исходя из кода элемента 
                var x = Browser.Size.Width / 2;
                // For example, a 1280x1000 frame clicks at (640, 930): the horizontal centre, near
                // the bottom edge.
                var y = Convert.ToInt32(Browser.Size.Height * 0.93);
                // A press (mouseUp false) followed by a release (mouseUp true) after a 15 ms pause
                // forms one left click.
                Browser.GetBrowser().GetHost().SendMouseClickEvent(x, y, MouseButtonType.Left, false, 1, CefEventFlags.None);
                System.Threading.Thread.Sleep(15);
                Browser.GetBrowser().GetHost().SendMouseClickEvent(x, y, MouseButtonType.Left, true, 1, CefEventFlags.None);
            }

            switch (ScreenType)
            {
                case ScreenshotEnum.Default:
                    MakeScreen();
                    break;
                case ScreenshotEnum.CryptoCurrency:
                    MakeScreenAttach();
                    break;
                case ScreenshotEnum.Horoscope:
                    MakeScreenCut();
                    break;
                default:
                    break;
            }
        }

        private void MakeScreen()
        {
            // Blocks on the asynchronous screenshot, so the whole constructor runs synchronously
            // on the calling thread.
            Result = Browser.ScreenshotAsync().Result;
            Debug.Print(" Изображение захвачено!");
        }

        class CurrencyGetter
        {
            public static async Task<string> GetCurrencyRate(string host, string pair, string querySuffix = "&compact=y", int digits = 2)
            {
                string url = host + pair + querySuffix;
                WebClient webClient = new WebClient();

                // Reads the "val" field under the pair key and parses it with invariant culture.
                // It rounds to `digits` places and formats the result with the current culture.
                // For example, val 92.3456 with digits 2 yields 92.35. Download and parse errors
                // propagate to the caller.
                return Math.Round(Convert.ToDouble((string)JObject.Parse(await webClient.DownloadStringTaskAsync(url))[pair]["val"], CultureInfo.InvariantCulture), digits).ToString();
            }
        }
        private void MakeScreenCut()
        {
            MakeScreen();

            // The rectangle holds fractions of the screenshot size, not pixels. X 0.1 on a 1280 px
            // wide image gives x = 128.
            var x = Convert.ToInt32(SnapShotRect.X * Result.Width);
            var y = Convert.ToInt32(SnapShotRect.Y * Result.Height);
            var w = Convert.ToInt32(SnapShotRect.Width * Result.Width);
            var h = Convert.ToInt32(SnapShotRect.Height * Result.Height);

            // The crop is cloned before the full shot is disposed, so only the cropped copy
            // survives in `Result`.
            using (var full = Result)
                Result = full.Clone(new Rectangle(x, y, w, h), full.PixelFormat);
        }
        private void MakeScreenAttach()
        {
            MakeScreenCut();

            // The header strip is 10% of the cropped height, e.g. 70 px for a 700 px crop. Date
            // and time go in its right half, right-aligned; the rates go in its left half.
            int attachH = Convert.ToInt32(Result.Height * 0.1);
            Bitmap attach = new Bitmap(Result.Width, attachH);

            SolidBrush solidBrush = new SolidBrush(Color.FromArgb(255, 49, 48, 54));
            Graphics gr = Graphics.FromImage(attach);
            gr.FillRectangle(solidBrush, 0, 0, attach.Width, attach.Height);

            Rectangle rt = new Rectangle(attach.Width / 2, 0, attach.Width / 2, attach.Height);
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Far;
            sf.LineAlignment = StringAlignment.Center;
            var str = DateTime.Now.ToShortDateString() + "\n" + DateTime.Now.ToShortTimeString();
            gr.DrawString(str, new Font("Tahoma", 32, FontStyle.Bold), Brushes.AntiqueWhite, rt, sf); // draw text

            Rectangle rt2 = new Rectangle(0, 0, attach.Width / 2, attach.Height);
            StringFormat sf2 = new StringFormat();
            sf2.Alignment = StringAlignment.Near;
            sf2.LineAlignment = StringAlignment.Center;

            // Two blocking requests, for USD_RUB and USD_UAH, go to the same configured host. A
            // failure in either escapes the constructor.
            var str2 = "RUB/USD: " + CurrencyGetter.GetCurrencyRate(XmlConfigManager.AppConfig.FiatCurrencyUrl, "USD_RUB", "&compact=y", XmlConfigManager.AppConfig.FiatCurrencyDigits).Result + "\nUAH/USD: " + CurrencyGetter.GetCurrencyRate(XmlConfigManager.AppConfig.FiatCurrencyUrl, "USD_UAH", "&compact=y", XmlConfigManager.AppConfig.FiatCurrencyDigits).Result;
            gr.DrawString(str2, new Font("Tahoma", 30, FontStyle.Bold), Brushes.AntiqueWhite, rt2, sf2); // draw text
            gr.Save();

            // The final canvas stacks the strip above the cropped image, so its height is the crop
            // height plus the strip height.
            Bitmap result = new Bitmap(Result.Width, Result.Height + attach.Height);
            Graphics resultGr = Graphics.FromImage(result);
            resultGr.DrawImage(attach, new Point());
            resultGr.DrawImage(Result, new Point(0, attach.Height));

            Image ico = Image.FromFile(XmlConfigManager.AppConfig.WatermarkIcoPath);
            // The icon's right edge meets the horizontal centre. A width of 1280 and a 64 px icon
            // put it at x 576, and the logo text starts 40 px right of the icon, at 680.
            Point icoPoint = new Point(result.Width / 2 - ico.Width, 0);
            resultGr.DrawImage(ico, icoPoint);

            Rectangle rtname = new Rectangle(icoPoint.X + ico.Width + 40, (ico.Height) / 2, 0, ico.Height);
            ico.Dispose();
            StringFormat sfName = new StringFormat();
            sfName.Alignment = StringAlignment.Near;
            sfName.LineAlignment = StringAlignment.Center;
            resultGr.DrawString(XmlConfigManager.AppConfig.LogoText, new Font("Tahoma", 16, FontStyle.Bold), Brushes.AntiqueWhite, rtname, sfName);
            resultGr.Save();

            // The cropped bitmap is disposed once drawn into the composite. This mode also
            // disposes `Browser` here, which the other two modes do not.
            Result.Dispose();
            Result = result;

            Browser.Dispose();
        }

        /// <summary>
        /// Scales `Result` by separate width and height factors; 0.5 and 0.5 on 1280x770 give a
        /// 640x385 copy. `Result` itself is unchanged.
        /// </summary>
        public Image ScaleImage(float width, float height)
        {
            var size = new Size()
            {
                Width = Convert.ToInt32(Result.Width * width),
                Height = Convert.ToInt32(Result.Height * height)
            };

            return new Bitmap(Result, size);
        }

        /// <summary>
        /// After Default and Horoscope modes the browser stays open until this is called.
        /// </summary>
        public void CloseBrowser()
        {
            Browser.Dispose();
        }
    }
}
