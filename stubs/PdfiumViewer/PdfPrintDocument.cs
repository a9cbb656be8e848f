// 替代品：修改版 PdfiumViewer 的打印部分。真实库在本机的包源中没有，此处是自己写的实现：
// 每页用 Docnet.Core（pdfium）渲染成位图后画到纸上，支持一张纸排多页。
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    /// <summary>
    /// 打印方式。本替代品只有 CutMargin：页面铺满整张纸，超出可打印区域的部分由打印机裁掉。
    /// </summary>
    public enum PdfPrintMode
    {
        CutMargin
    }

    /// <summary>一张纸上按 横向 × 纵向 排列多页</summary>
    public class PdfPrintMultiplePages
    {
        /// <param name="horizontal">每行页数</param>
        /// <param name="vertical">每列页数</param>
        /// <param name="orientation">Horizontal：先排满一行；Vertical：先排满一列</param>
        /// <param name="margin">页与页之间以及四周的间距（英寸）</param>
        public PdfPrintMultiplePages(int horizontal, int vertical, Orientation orientation, float margin)
        {
            Horizontal = horizontal;
            Vertical = vertical;
            Orientation = orientation;
            Margin = margin;
        }

        public int Horizontal { get; }
        public int Vertical { get; }
        public Orientation Orientation { get; }
        public float Margin { get; }
    }

    public class PdfPrintSettings
    {
        /// <param name="mode">打印方式（只有 CutMargin）</param>
        /// <param name="multiplePages">一张纸排多页，为 null 时一页一张</param>
        /// <param name="autoRotate">页面方向与纸上位置方向不一致时是否旋转 90°</param>
        public PdfPrintSettings(PdfPrintMode mode, PdfPrintMultiplePages multiplePages, bool autoRotate)
        {
            // The mode argument is ignored and not stored, unlike PdfiumViewer, whose settings
            // keep it. This stub always prints as CutMargin does.
            MultiplePages = multiplePages;
            AutoRotate = autoRotate;
        }

        public PdfPrintMultiplePages MultiplePages { get; }
        public bool AutoRotate { get; }
    }

    public class BeforePrintPageEventArgs : EventArgs
    {
        public BeforePrintPageEventArgs(PageSettings pageSettings)
        {
            PageSettings = pageSettings;
        }

        /// <summary>即将打印的这张纸的页面设置</summary>
        public PageSettings PageSettings { get; }
    }

    public class PdfPrintDocument : PrintDocument
    {
        // 渲染分辨率上限，避免高分辨率打印机上位图过大
        private const float MaxRenderDpi = 300;

        private readonly PdfDocument _document;
        private readonly PdfPrintSettings _settings;
        private int _nextPage;

        public PdfPrintDocument(PdfDocument document, PdfPrintSettings settings)
        {
            _document = document;
            _settings = settings;
        }

        /// <summary>每张纸打印之前触发，可修改这张纸的页面设置</summary>
        public event EventHandler<BeforePrintPageEventArgs> BeforePrintPage;

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            _nextPage = 0;
            base.OnBeginPrint(e);
        }

        protected override void OnQueryPageSettings(QueryPageSettingsEventArgs e)
        {
            BeforePrintPage?.Invoke(this, new BeforePrintPageEventArgs(e.PageSettings));
            base.OnQueryPageSettings(e);
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            PdfPrintMultiplePages multiple = _settings.MultiplePages;
            int columns = multiple?.Horizontal ?? 1;
            int rows = multiple?.Vertical ?? 1;
            float gap = (multiple?.Margin ?? 0) * 100;
            // 整张纸（1/100 英寸），原点移到纸的左上角，可打印区域以外由打印机裁掉
            RectangleF sheet = new RectangleF(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY, e.PageBounds.Width, e.PageBounds.Height);
            float cellWidth = (sheet.Width - gap * (columns + 1)) / columns;
            float cellHeight = (sheet.Height - gap * (rows + 1)) / rows;
            float dpi = Math.Min(Math.Max(e.Graphics.DpiX, e.Graphics.DpiY), MaxRenderDpi);

            using (IDocReader reader = _document.OpenReader(dpi / 72))
            {
                for (int cell = 0; cell < columns * rows && _nextPage < _document.PageCount; cell++, _nextPage++)
                {
                    bool byRow = multiple == null || multiple.Orientation == Orientation.Horizontal;
                    int column = byRow ? cell % columns : cell / rows;
                    int row = byRow ? cell / columns : cell % rows;
                    var bounds = new RectangleF(sheet.X + gap + column * (cellWidth + gap), sheet.Y + gap + row * (cellHeight + gap), cellWidth, cellHeight);
                    using (IPageReader page = reader.GetPageReader(_nextPage))
                    using (Bitmap bitmap = Render(page))
                    {
                        if (_settings.AutoRotate && (bitmap.Width > bitmap.Height) != (bounds.Width > bounds.Height))
                        {
                            bitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }
                        e.Graphics.DrawImage(bitmap, Fit(bitmap.Size, bounds));
                    }
                }
            }
            e.HasMorePages = _nextPage < _document.PageCount;
        }

        private static Bitmap Render(IPageReader page)
        {
            int width = page.GetPageWidth();
            int height = page.GetPageHeight();
            byte[] bgra = page.GetImage(RenderFlags.RenderAnnotations | RenderFlags.RenderForPrinting);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>保持宽高比放进区域并居中</summary>
        private static RectangleF Fit(Size size, RectangleF bounds)
        {
            float scale = Math.Min(bounds.Width / size.Width, bounds.Height / size.Height);
            float width = size.Width * scale;
            float height = size.Height * scale;
            return new RectangleF(bounds.X + (bounds.Width - width) / 2, bounds.Y + (bounds.Height - height) / 2, width, height);
        }
    }
}
