// Stand-in for CefSharp.OffScreen, which no registry here serves: only the members that
// ScrapSiteManager calls. A screenshot is taken by Debian's chromium in a one-shot headless run;
// such a run takes no click, so the mouse events pass nothing on (a browser is not rebuilt here).
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum MouseButtonType { Left, Middle, Right }

    [Flags]
    public enum CefEventFlags { None = 0 }

    public class Browser
    {
        private readonly BrowserHost host = new BrowserHost();

        public BrowserHost GetHost()
        {
            return host;
        }
    }

    public class BrowserHost
    {
        public void SendMouseClickEvent(int x, int y, MouseButtonType mouseButtonType, bool mouseUp, int clickCount, CefEventFlags modifiers)
        {
        }
    }
}

namespace CefSharp.OffScreen
{
    public class ChromiumWebBrowser : IDisposable
    {
        private readonly string address;
        private readonly Browser browser = new Browser();

        public Size Size { get; set; }

        /// <summary>
        /// The constructor loads nothing, and each ScreenshotAsync call renders the page afresh in
        /// a new chromium run; CefSharp starts loading the address on creation and captures the
        /// browser's current frame.
        /// </summary>
        public ChromiumWebBrowser(string address)
        {
            this.address = address;
        }

        public Browser GetBrowser()
        {
            return browser;
        }

        /// <summary>
        /// Renders the page at the browser's Size and returns the picture.
        /// </summary>
        public Task<Bitmap> ScreenshotAsync()
        {
            return Task.Run(() =>
            {
                var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                var png = Path.Combine(dir, "screenshot.png");
                Directory.CreateDirectory(dir);
                try
                {
                    var info = new ProcessStartInfo("chromium", string.Format(
                        "--headless --no-sandbox --disable-gpu --hide-scrollbars --no-first-run --disable-background-networking " +
                        "--disable-component-update --disable-sync --user-data-dir=\"{0}\" --window-size={1},{2} --screenshot=\"{3}\" \"{4}\"",
                        Path.Combine(dir, "profile"), Size.Width, Size.Height, png, address))
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (var process = Process.Start(info))
                    {
                        process.StandardOutput.ReadToEndAsync();
                        var errors = process.StandardError.ReadToEndAsync();
                        process.WaitForExit();
                        if (!File.Exists(png))
                            throw new InvalidOperationException("chromium made no screenshot of " + address + ": " + errors.Result);
                    }
                    using (var image = new Bitmap(png))
                        return new Bitmap(image);
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            });
        }

        public void Dispose()
        {
        }
    }
}
