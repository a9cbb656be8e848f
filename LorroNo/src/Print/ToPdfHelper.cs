/*
 * Converts a document to PDF by driving an installed WPS component through late-bound COM. Each
 * public method picks a ProgID and hands a lambda to Export. Export resolves the output path,
 * starts the application, runs the lambda, and then quits and releases the application whatever
 * happens. The source file is fixed per instance, so one instance can convert the same file more
 * than once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LorroNo.Print
{
    /// <summary>
    /// 通过本机 WPS（COM 自动化）把文字、演示、表格文件导出为 PDF
    /// </summary>
    public class ToPdfHelper
    {
        private readonly string _file;
        private readonly bool _visible;

        /// <param name="file">要转换的文件</param>
        /// <param name="visible">转换时是否显示 WPS 窗口</param>
        public ToPdfHelper(string file, bool visible)
        {
            _file = file;
            _visible = visible;
        }

        /// <param name="pdfPath">导出的 PDF 路径，为空时放在原文件旁</param>
        /// <returns>PDF 路径</returns>
        public string WordWpsToPdf(string pdfPath)
        {
            return Export("KWps.Application", pdfPath, (app, pdf) =>
            {
                app.Visible = _visible;
                // Opens with ConfirmConversions false and ReadOnly true, and Close(false) discards
                // any changes, so the source file is never written.
                dynamic doc = app.Documents.Open(_file, false, true);
                try { doc.ExportAsFixedFormat(pdf, 17); } // wdExportFormatPDF
                finally { doc.Close(false); }
            });
        }

        public string PptWpsToPdf(string pdfPath)
        {
            return Export("KWpp.Application", pdfPath, (app, pdf) =>
            {
                // The -1 and 0 arguments are Office true/false values: the file opens read-only,
                // not untitled, and with a window only when visible. This is the only place
                // PowerPoint visibility is set, since app.Visible is not used here.
                dynamic presentation = app.Presentations.Open(_file, -1, 0, _visible ? -1 : 0);
                try { presentation.SaveAs(pdf, 32); } // ppSaveAsPDF
                finally { presentation.Close(); }
            });
        }

        public string XlsWpsToPdf(string pdfPath)
        {
            return Export("KET.Application", pdfPath, (app, pdf) =>
            {
                app.Visible = _visible;
                dynamic workbook = app.Workbooks.Open(_file);
                try { workbook.ExportAsFixedFormat(0, pdf); } // xlTypePDF
                finally { workbook.Close(false); }
            });
        }

        private string Export(string progId, string pdfPath, Action<dynamic, string> export)
        {
            // A null or empty path puts the PDF beside the source, so C:\docs\a.docx exports to
            // C:\docs\a.pdf.
            if (string.IsNullOrEmpty(pdfPath))
            {
                pdfPath = Path.ChangeExtension(_file, ".pdf");
            }
            Type type = Type.GetTypeFromProgID(progId);
            // GetTypeFromProgID returns null when the ProgID is not registered on this machine.
            if (type == null)
            {
                throw new InvalidOperationException("本机未安装WPS，无法转换文件：" + _file);
            }
            dynamic app = Activator.CreateInstance(type);
            try
            {
                export(app, pdfPath);
            }
            finally
            {
                // Quit and release run even when the export throws, so the WPS process started
                // above does not keep running.
                app.Quit();
                Marshal.ReleaseComObject(app);
            }
            return pdfPath;
        }
    }
}
