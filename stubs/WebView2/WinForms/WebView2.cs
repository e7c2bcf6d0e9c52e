// Stand-in for the WebView2 WinForms control: makes the stand-in CoreWebView2 and, in place of the
// page, paints the last state's title, detail and percentage; CapturePreviewAsync saves that
// painting as PNG.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                // Created at once without a runtime check; WebView2 fails this task when no
                // runtime is installed.
                CoreWebView2 = new CoreWebView2(this, environment);
                CoreWebView2.StateChanged += Invalidate;
                CoreWebView2.Capture = stream =>
                {
                    using (var bitmap = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap)) Draw(g);
                        bitmap.Save(stream, ImageFormat.Png);
                    }
                    return Task.CompletedTask;
                };
            }
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics);
        }

        private void Draw(Graphics g)
        {
            g.Clear(DefaultBackgroundColor);
            Dictionary<string, object> state = CoreWebView2 != null ? CoreWebView2.State : null;
            if (state == null) return;
            object title, detail, pct;
            state.TryGetValue("title", out title);
            state.TryGetValue("detail", out detail);
            state.TryGetValue("pct", out pct);
            using (var big = new Font(FontFamily.GenericSansSerif, 20))
            using (var small = new Font(FontFamily.GenericSansSerif, 12))
            using (var text = new SolidBrush(Color.FromArgb(236, 232, 225)))
            using (var bar = new SolidBrush(Color.FromArgb(240, 180, 76)))
            {
                g.DrawString(title as string ?? "", big, text, 40, Height - 180);
                g.DrawString(detail as string ?? "", small, text, 42, Height - 130);
                double percent = Convert.ToDouble(pct ?? -1);
                if (percent < 0) return;
                g.FillRectangle(Brushes.DimGray, 40, Height - 90, Width - 80, 12);
                g.FillRectangle(bar, 40, Height - 90, (float)((Width - 80) * Math.Min(percent, 100) / 100), 12);
                g.DrawString(percent.ToString("0") + " %", small, text, Width - 120, Height - 70);
            }
        }
    }
}
