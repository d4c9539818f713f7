/*
 * Builds executive, developer and machine-readable audit reports from the current audit, fix-task,
 * performance and Search Console state, exports them to files, and tracks the written files in
 * GeneratedReports, newest first. UpdateReportingHub rebuilds all three report objects and the
 * CI/CD gate status. Most single-report exports run it first, then pass a default name, filter and
 * write delegate to ExportWorkflowService without awaiting the result. RunFullReportingSuiteAsync
 * instead writes every report into ReportsDirectory in one pass. The remaining methods open the
 * folder or a report file and derive file names.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel
    {
        public void UpdateReportingHub()
        {
            try
            {
                // The target is the typed audit input, or the first audited URL when nothing is
                // typed.
                string targetDomain = AuditInput?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(targetDomain) && AuditResults.Count > 0)
                {
                    targetDomain = AuditResults[0].Url;
                }

                // Core Web Vitals are passed only when performance data covers at least one page;
                // otherwise null goes to the builders.
                var cwv = SitePerformance.TotalPages > 0 ? new CoreWebVitalsResult
                {
                    TtfbMs = SitePerformance.AverageTtfbMs,
                    FcpSec = SitePerformance.AverageFcpSec,
                    LcpSec = SitePerformance.AverageLcpSec,
                    ClsScore = SitePerformance.AverageCls
                } : null;

                // Reports are assigned one at a time, so if a later builder throws, the catch
                // leaves the earlier ones updated and the later ones as they were.
                ExecutiveReport = ReportingHubService.BuildExecutiveReport(
                    AuditSummary, AuditResults, FixTasks,
                    targetDomain, null, cwv,
                    GscOverview, SearchOpportunities);

                DeveloperReport = ReportingHubService.BuildDeveloperReport(
                    FixTasks, targetDomain);

                MachineReport = ReportingHubService.BuildMachineAuditReport(
                    AuditSummary, AuditResults, FixTasks,
                    targetDomain, CiCdScoreThreshold, CiCdZeroCriticalRequired, cwv);

                // The gate fields read the machine report just assigned, so these lines must
                // follow its build.
                CiCdGatePassed = MachineReport.CiCdQualityGate.Passed;
                CiCdGateStatusText = MachineReport.CiCdQualityGate.GateStatusMessage;

                // For example, a score of 72 with a failed gate reads "... Overall Health: 72/100
                // • Gate: FAILED".
                ReportingStatusMessage = $"Updated at {DateTime.Now:HH:mm:ss} • Overall Health: {ExecutiveReport.OverallHealthScore}/100 • Gate: {(CiCdGatePassed ? "PASSED" : "FAILED")}";
            }
            catch (Exception ex)
            {
                ReportingStatusMessage = "Update failed: " + ex.Message;
            }
        }

        private void ExportExecutivePdf()
        {
            // Either audit results or fix tasks are enough to build an executive report.
            if (AuditResults.Count == 0 && FixTasks.Count == 0)
            {
                MessageBox.Show("Please run a Site Audit first to generate an Executive Report.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            UpdateReportingHub();
            // A failed update does not clear ExecutiveReport, so an earlier report can still be
            // exported; this check stops the export only when no report object exists.
            if (ExecutiveReport == null) return;

            string safeName = SanitizeFileName(ExecutiveReport.ProjectName);
            // The returned task is discarded, so this method returns before the file is written,
            // and exceptions from the export are not observed here.
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"ExecutiveReport_{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                ".pdf",
                "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*",
                "Executive Summary Report (PDF)",
                async (path, progress) =>
                {
                    // PDF generation runs on the thread pool. The record and status message are
                    // updated only after it completes, so an export that throws adds no record.
                    await Task.Run(() => ReportingHubService.ExportExecutivePdf(ExecutiveReport, path));
                    AddGeneratedReport("Executive Summary Report (PDF)", "Executive PDF", path);
                    ReportingStatusMessage = "✅ Executive PDF saved: " + path;
                });
        }

        private void ExportExecutiveHtml()
        {
            if (AuditResults.Count == 0 && FixTasks.Count == 0)
            {
                MessageBox.Show("Please run a Site Audit first to generate an Executive Report.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            UpdateReportingHub();
            if (ExecutiveReport == null) return;

            string safeName = SanitizeFileName(ExecutiveReport.ProjectName);
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"ExecutiveReport_{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.html",
                ".html",
                "HTML Document (*.html)|*.html|All Files (*.*)|*.*",
                "Executive Summary Report (HTML)",
                async (path, progress) =>
                {
                    // The HTML is built on the thread pool and written as UTF-8 by this method,
                    // whereas the PDF path leaves writing the file to the service.
                    string html = await Task.Run(() => ReportingHubService.GenerateExecutiveHtml(ExecutiveReport));
                    await File.WriteAllTextAsync(path, html, Encoding.UTF8);
                    AddGeneratedReport("Executive Summary Report (HTML)", "Executive HTML", path);
                    ReportingStatusMessage = "✅ Executive HTML saved: " + path;
                });
        }

        private void ExportDeveloperPdf()
        {
            if (FixTasks.Count == 0)
            {
                MessageBox.Show("No developer tasks available to export. Run an audit first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            UpdateReportingHub();
            if (DeveloperReport == null) return;

            string safeName = SanitizeFileName(DeveloperReport.ProjectName);
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"DeveloperActionPlan_{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                ".pdf",
                "PDF Document (*.pdf)|*.pdf|All Files (*.*)|*.*",
                "Developer Action Plan (PDF)",
                async (path, progress) =>
                {
                    await Task.Run(() => ReportingHubService.ExportDeveloperPdf(DeveloperReport, path));
                    AddGeneratedReport("Developer Action Plan (PDF)", "Developer PDF", path);
                    ReportingStatusMessage = "✅ Developer PDF saved: " + path;
                });
        }

        private void ExportDeveloperMd()
        {
            // The Markdown and HTML developer exports reuse the fix-plan exporters rather than the
            // developer report object.
            ExportFixPlanMarkdown();
        }

        private void ExportDeveloperHtml()
        {
            ExportFixPlanHtml();
        }

        private void ExportMachineJson()
        {
            if (AuditResults.Count == 0 && FixTasks.Count == 0)
            {
                MessageBox.Show("Please run a Site Audit first to generate Machine-Readable JSON.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            UpdateReportingHub();
            if (MachineReport == null) return;

            // The JSON file is named from the host of AuditInput, not from the report's project
            // name.
            string safeName = SanitizeFileName(ExtractDomainForReporting(AuditInput));
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"seo_audit_full_{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.json",
                ".json",
                "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                "Full Machine Audit Data (JSON)",
                async (path, progress) =>
                {
                    string json = await Task.Run(() => ReportingHubService.GenerateMachineJson(MachineReport));
                    await File.WriteAllTextAsync(path, json, Encoding.UTF8);
                    AddGeneratedReport("Full Machine Audit Data (JSON)", "Machine JSON", path);
                    ReportingStatusMessage = "✅ Machine JSON saved: " + path;
                });
        }

        private void ExportCicdCsv()
        {
            if (FixTasks.Count == 0)
            {
                MessageBox.Show("No issues available to export. Run an audit first.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // This export does not refresh the reporting hub; it serializes FixTasks as they
            // stand.
            string safeName = SanitizeFileName(ExtractDomainForReporting(AuditInput));
            _ = ExportWorkflowService.ExecuteExportAsync(
                $"seo_issues_{safeName}_{DateTime.Now:yyyyMMdd_HHmm}.csv",
                ".csv",
                "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                "CI/CD Issues Export (CSV)",
                async (path, progress) =>
                {
                    string csv = await Task.Run(() => ReportingHubService.GenerateCicdIssuesCsv(FixTasks));
                    await File.WriteAllTextAsync(path, csv, Encoding.UTF8);
                    AddGeneratedReport("CI/CD Issues Export (CSV)", "CI/CD CSV", path);
                    ReportingStatusMessage = "✅ Issues CSV saved: " + path;
                });
        }

        private async Task RunFullReportingSuiteAsync()
        {
            if (AuditResults.Count == 0 && FixTasks.Count == 0)
            {
                MessageBox.Show("Please run a Site Audit first to generate documentation suite.", "No Data", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The flag is cleared in finally, so it resets on success, on failure and on an
            // exception alike.
            IsGeneratingReports = true;
            ReportingStatusMessage = "⏳ Generating full reporting suite (Executive, Developer, CI/CD)...";

            try
            {
                string targetDir = ReportsDirectory;
                if (!Directory.Exists(targetDir))
                {
                    // Directory.CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(targetDir);
                }

                // The base URL and Web Vitals are derived exactly as in UpdateReportingHub, but
                // the suite is given the raw data rather than the hub's report objects.
                string baseUrl = AuditInput?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(baseUrl) && AuditResults.Count > 0)
                {
                    baseUrl = AuditResults[0].Url;
                }

                var cwv = SitePerformance.TotalPages > 0 ? new CoreWebVitalsResult
                {
                    TtfbMs = SitePerformance.AverageTtfbMs,
                    FcpSec = SitePerformance.AverageFcpSec,
                    LcpSec = SitePerformance.AverageLcpSec,
                    ClsScore = SitePerformance.AverageCls
                } : null;

                var generated = await Task.Run(() => ReportingHubService.RunFullReportingSuite(
                    AuditSummary, AuditResults, FixTasks,
                    baseUrl, targetDir, null, cwv,
                    GscOverview, SearchOpportunities));

                // Inserting each record at index 0 reverses the returned order at the top of the
                // list: generated A, B, C appear as C, B, A.
                foreach (var g in generated)
                {
                    GeneratedReports.Insert(0, g);
                }

                ReportingStatusMessage = $"✅ Complete! Generated {generated.Count} report documents in output folder.";
                // The folder is opened only after a successful run.
                OpenReportsFolder();
            }
            catch (Exception ex)
            {
                ReportingStatusMessage = "Error generating report suite: " + ex.Message;
                MessageBox.Show("Suite generation error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsGeneratingReports = false;
            }
        }

        private void BrowseReportsDirectory()
        {
            try
            {
                // The starting folder falls back to Documents when ReportsDirectory does not
                // exist.
                var dialog = new OpenFolderDialog
                {
                    Title = "Select Reports Output Folder",
                    InitialDirectory = Directory.Exists(ReportsDirectory) ? ReportsDirectory : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                // ShowDialog returns a nullable bool, so comparing with true treats both cancel
                // and null as no choice.
                if (dialog.ShowDialog() == true)
                {
                    ReportsDirectory = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Folder selection error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenReportsFolder()
        {
            try
            {
                // The folder is created first so Explorer is given a path that exists.
                if (!Directory.Exists(ReportsDirectory))
                {
                    Directory.CreateDirectory(ReportsDirectory);
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", ReportsDirectory));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open folder: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenGeneratedReport(GeneratedReportRecord report)
        {
            // A null record, a blank path and a file deleted since it was recorded all get the
            // same warning.
            if (report == null || string.IsNullOrWhiteSpace(report.FilePath) || !File.Exists(report.FilePath))
            {
                MessageBox.Show("Selected report file was not found.", "File Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // UseShellExecute lets Windows open the file with its associated program; without
                // it, .NET would try to run the file as an executable.
                var startInfo = new System.Diagnostics.ProcessStartInfo(report.FilePath)
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open report: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddGeneratedReport(string title, string type, string path)
        {
            // A missing file is still recorded, with a size of 0.
            var fi = new FileInfo(path);
            var record = new GeneratedReportRecord
            {
                Title = title,
                ReportType = type,
                FilePath = path,
                FileName = fi.Name,
                GeneratedAt = DateTime.Now,
                FileSizeBytes = fi.Exists ? fi.Length : 0L
            };
            // Inserting at index 0 keeps the newest report first.
            GeneratedReports.Insert(0, record);
        }

        private string ExtractDomainForReporting(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "site";
            try
            {
                // Input without an http prefix gets https added so Uri can parse it:
                // "example.com/page" gives the host "example.com".
                var u = new Uri(url.StartsWith("http") ? url : "https://" + url);
                return u.Host;
            }
            catch
            {
                // If parsing fails, the schemes and trailing slashes are stripped as text instead.
                return url.Replace("https://", "").Replace("http://", "").TrimEnd('/');
            }
        }

        private string SanitizeFileName(string name)
        {
            // Each invalid character is replaced with an underscore rather than removed: "a/b:c"
            // becomes "a_b_c".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }
    }
}
