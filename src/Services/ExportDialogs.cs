/*
 * Adds save-dialog entry points to the audit export classes. The Excel and HTML exports pass a
 * suggested name, an extension, a filter, a label and a write callback to
 * ExportWorkflowService.ExecuteExportAsync, which calls back with the chosen path. The image ZIP
 * export shows its own SaveFileDialog but reads and updates the workflow's remembered folder, so
 * every export opens where the last one was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using SEOTool.Models;

namespace SEOTool.Services
{
    /// <summary>
    /// The dialog parts of the audit exports: each asks where to save through the program's
    /// export workflow and hands the writing on to the part that has no WPF.
    /// </summary>
    public static partial class ExcelExportService
    {
        public static void ExportWithDialog(IEnumerable<SiteAuditResult> results, AuditSummary summary, string baseUrl)
        {
            // The results are copied into a list now, so the write that runs after the dialog
            // closes sees the pages as they were when export was chosen.
            var pages = results.ToList();
            // The returned task is discarded, so this method returns without waiting for the
            // dialog or the write.
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"SEO_Audit_{DateTime.Now:yyyyMMdd_HHmm}", ".xlsx",
                "Excel Workbook (*.xlsx)|*.xlsx|All Files (*.*)|*.*", "Excel Audit Workbook",
                path => Task.Run(() => WriteWorkbook(path, pages, summary, baseUrl)));
        }
    }

    public static partial class HtmlExportService
    {
        public static void ExportWithDialog(IEnumerable<SiteAuditResult> results, AuditSummary summary, string baseUrl)
        {
            var pages = results.ToList();
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"SEO_Audit_{DateTime.Now:yyyyMMdd_HHmm}", ".html",
                "HTML Report (*.html)|*.html|All Files (*.*)|*.*", "HTML Audit Report",
                path => File.WriteAllTextAsync(path, BuildHtml(pages, summary, baseUrl)));
        }
    }

    public static partial class ImageOptimizationExportService
    {
        public static async Task ExportWithDialogAsync(IEnumerable<SiteAuditResult> results, string baseUrl, IProgress<ImageExportProgress> progress)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Optimized Images (WebP ZIP)",
                FileName = $"Optimized_Images_{DateTime.Now:yyyyMMdd_HHmm}.zip",
                DefaultExt = ".zip",
                Filter = "ZIP Archive (*.zip)|*.zip|All Files (*.*)|*.*",
                InitialDirectory = Directory.Exists(ExportWorkflowService.LastExportDirectory) ? ExportWorkflowService.LastExportDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dialog.ShowDialog() != true) return;
            ExportWorkflowService.LastExportDirectory = Path.GetDirectoryName(dialog.FileName) ?? "";
            // An existing file is removed first because ZipFile.Open in Create mode refuses to
            // open a file that already exists.
            if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);

            var pages = results.ToList();
            // Task.Run moves the downloads and image encoding, including their synchronous parts,
            // off the UI thread; progress still reaches the caller through IProgress.
            await Task.Run(() => ExportToZipAsync(pages, baseUrl, dialog.FileName, progress));
            ExportWorkflowService.ShowExportSuccess(dialog.FileName, "Optimized Images ZIP");
        }
    }
}
