// 替代品：修改版 PdfiumViewer 的 PdfDocument / PdfiumResolver。真实库在本机的包源中没有，
// 此处是自己写的实现：读取 PDF、页数、页面尺寸（磅）、删除页面都交给 Docnet.Core（pdfium）完成。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        private byte[] _bytes;

        private PdfDocument(byte[] bytes)
        {
            _bytes = bytes;
            ReadPageSizes();
        }

        public static PdfDocument Load(string path)
        {
            PdfiumResolver.LoadNativeLibrary();
            return new PdfDocument(File.ReadAllBytes(path));
        }

        public int PageCount
        {
            get { return PageSizes.Count; }
        }

        /// <summary>每一页的尺寸，单位为磅（1/72 英寸）</summary>
        public IList<SizeF> PageSizes { get; private set; }

        /// <summary>删除一页（页序号从 0 开始）</summary>
        public void DeletePage(int page)
        {
            if (page < 0 || page >= PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(page));
            }
            // Docnet 的页码范围从 1 开始
            var ranges = new List<string>();
            if (page > 0)
            {
                ranges.Add("1-" + page);
            }
            if (page < PageCount - 1)
            {
                ranges.Add((page + 2) + "-" + PageCount);
            }
            _bytes = DocLib.Instance.Split(_bytes, string.Join(",", ranges));
            ReadPageSizes();
        }

        public PrintDocument CreatePrintDocument(PdfPrintSettings settings)
        {
            return new PdfPrintDocument(this, settings);
        }

        /// <summary>按缩放比例（像素/磅）打开文档用于绘制</summary>
        internal IDocReader OpenReader(double scale)
        {
            return DocLib.Instance.GetDocReader(_bytes, new PageDimensions(scale));
        }

        private void ReadPageSizes()
        {
            var sizes = new List<SizeF>();
            using (IDocReader reader = OpenReader(1))
            {
                for (int i = 0; i < reader.GetPageCount(); i++)
                {
                    using (IPageReader page = reader.GetPageReader(i))
                    {
                        sizes.Add(new SizeF(page.GetPageWidth(), page.GetPageHeight()));
                    }
                }
            }
            PageSizes = sizes;
        }

        /// <summary>
        /// Only the byte array is dropped here. The real PdfiumViewer closes a native pdfium
        /// document, but this stub keeps none open between calls.
        /// </summary>
        public void Dispose()
        {
            _bytes = null;
        }
    }

    public class PdfiumResolveEventArgs : EventArgs
    {
        /// <summary>pdfium 原生库的完整路径</summary>
        public string PdfiumFileName { get; set; }
    }

    /// <summary>
    /// 加载 pdfium 原生库之前询问其位置（没有给出时用本程序集旁 x86\ 或 x64\ 下的 pdfium.dll）；
    /// Windows 上按该路径预先加载，Docnet 随后直接使用已加载的模块。
    /// </summary>
    public static class PdfiumResolver
    {
        private static bool _loaded;

        public static event EventHandler<PdfiumResolveEventArgs> Resolve;

        internal static void LoadNativeLibrary()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            var args = new PdfiumResolveEventArgs();
            Resolve?.Invoke(null, args);
            if (!File.Exists(args.PdfiumFileName))
            {
                args.PdfiumFileName = Path.Combine(Path.GetDirectoryName(typeof(PdfiumResolver).Assembly.Location), Environment.Is64BitProcess ? "x64" : "x86", "pdfium.dll");
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && File.Exists(args.PdfiumFileName))
            {
                LoadLibrary(args.PdfiumFileName);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);
    }
}
