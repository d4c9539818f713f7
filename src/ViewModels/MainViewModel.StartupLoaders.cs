/*
 * Loads the main view model's startup and on-demand data: it installs headless Chromium, fetches
 * countries, upgrade-button config and broadcasts from the customer auth service, reads projects
 * and crawl sessions from the database, builds a latest-versus-previous comparison for a chosen
 * project, and scans the reports folder. Each loader awaits its I/O first. It then hands the
 * results to the WPF dispatcher through Invoke before it changes bound collections or properties.
 * The loaders end silently on an exception and keep whatever had already been applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using HtmlAgilityPack;
using System.Net.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using iText.Kernel.Pdf;
using iText.Kernel.Font;
using iText.IO.Font.Constants;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Layout.Borders;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.Services.Licensing;
using iText.Kernel.Colors;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        public async Task InstallChromiumAsync()
        {
            // The flag blocks a second, parallel install while one is still running. The finally
            // block resets it whatever the outcome.
            if (IsInstallingBrowser) return;
            IsInstallingBrowser = true;
            BrowserStatusText = "Installing headless Chromium...";
            
            try 
            {
                // Each progress callback overwrites this value, so after the await it holds the
                // last message. That message is passed on to explain a failed result.
                string callbackMsg = "";
                // ConfigureAwait(false) lets the code after the await resume on a thread-pool
                // thread. For that reason the result and the error are both shown through the
                // dispatcher instead of directly.
                bool success = await JsRenderingService.InstallChromiumAsync(msg => 
                {
                    callbackMsg = msg;
                    ReportChromiumInstallProgress(msg);
                }).ConfigureAwait(false);
                    
                // The last progress message explains a failure.
                Application.Current?.Dispatcher?.Invoke(() => ShowChromiumInstallResult(success, callbackMsg));
            }
            catch (Exception ex)
            {
                // An exception from the install is also shown through the dispatcher, because this
                // catch may run off the UI thread.
                Application.Current?.Dispatcher?.Invoke(() => ShowChromiumInstallError(ex));
            }
            finally
            {
                // This runs after success, after a failed result and after an exception, possibly
                // on a pool thread.
                IsInstallingBrowser = false;
            }
        }

        // Franchise Country Loading
        private async Task LoadCountriesAsync()
        {
            // If fetching countries throws, the country list and the current selection stay as
            // they were.
            try
            {
                var auth = CustomerAuthService.Instance;
                var countries = await auth.GetCountriesAsync();
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // Clears and refills the existing collection instead of replacing it, so
                    // bindings keep pointing at the same object.
                    AccountCountries.Clear(); foreach (var c in countries) AccountCountries.Add(c);
                    // Picks the first country only when nothing is selected, so a reload keeps the
                    // user's choice. An empty result leaves the selection null.
                    if (AccountCountries.Count > 0 && SelectedAccountCountry == null)
                        SelectedAccountCountry = AccountCountries[0];
                });
            }
            catch { }
        }

        private async Task LoadBroadcastsAndConfigAsync()
        {
            try
            {
                // The two calls run one after the other. If either throws, neither result is
                // applied, because both are applied together in a single dispatcher call.
                var auth = CustomerAuthService.Instance;
                
                // 1. Check upgrade button config
                var showBtn = await auth.CheckUpgradeButtonConfigAsync();
                
                // 2. Fetch active broadcasts
                var broadcasts = await auth.GetActiveBroadcastsAsync();

                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    ShowUpgradeButton = showBtn;
                    // The same upgrade flag is also passed to the broadcast handling, so both see
                    // one value.
                    ApplyLicenseBroadcasts(showBtn, broadcasts);
                });
            }
            catch { }
        }

        // Load all projects and their crawl sessions from SQLite, registering missing projects first
        public async Task LoadProjectsAsync()
        {
            // The order of steps matters. The sync runs first so that sessions without a project
            // become projects, which then appear in step 2 and have their sessions loaded in step
            // 3.
            try 
            {
                // STEP 1: Retroactively register any crawl sessions that don't have a Project yet
                await DatabaseService.SyncProjectsFromCrawlSessionsAsync();
                
                // STEP 2: Load all Projects
                var projects = await DatabaseService.GetAllProjectsAsync();
                
                // Projects are applied before sessions load, so the project list still updates if
                // a later session query throws.
                Application.Current?.Dispatcher?.Invoke(() => 
                {
                    ApplyProjects(projects);
                });
                
                // STEP 3: Load crawl sessions for every project
                var allSessions = new List<CrawlSessionRecord>();
                // Issues one sequential query per project, so N projects means N database round
                // trips.
                foreach (var p in projects)
                {
                    var sessions = await DatabaseService.GetCrawlSessionsAsync(p.Id);
                    allSessions.AddRange(sessions);
                }
                
                // Sessions from all projects are merged and then sorted newest first. For example,
                // a project A crawl on day 3 and a project B crawl on day 5 give B then A.
                allSessions = allSessions
                    .OrderByDescending(s => s.CrawledAt)
                    .ToList();
                    
                Application.Current?.Dispatcher?.Invoke(() => 
                {
                    ApplyCrawlHistory(allSessions);
                });
            }
            catch (Exception) { }
        }

        private async Task OnProjectSelected(ProjectRecord project)
        {
            // A null selection, such as a cleared selection, is ignored.
            if (project == null) return;
            try
            {
                var sessions = await DatabaseService.GetCrawlSessionsForDomainAsync(project.Domain, project.Id);
                // The first returned session is taken as the latest and the second as the
                // previous, so the comparison depends on the order the database call returns. With
                // one session PreviousSession is null; with none, both are null.
                var latest = sessions.FirstOrDefault();
                var previous = sessions.Skip(1).FirstOrDefault();
                var comp = new CrawlComparisonModel
                {
                    LatestSession = latest,
                    PreviousSession = previous
                };

                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    ApplyDashboardComparison(comp, latest);
                });
            }
            catch (Exception) { }
        }

        // Load saved reports from drive
        public async Task LoadGeneratedReportsAsync()
        {
            try
            {
                // The directory is read once on the calling thread, so the background scan uses a
                // fixed path.
                var targetDir = ReportsDirectory;
                
                var baseUrl = AuditInput?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(baseUrl) && AuditResults.Count > 0)
                {
                    baseUrl = AuditResults[0].Url;
                }
                
                // Task.Run moves the file-system scans off the calling thread, and only the
                // finished list comes back.
                List<GeneratedReportRecord> generated = await Task.Run(() =>
                {
                    List<GeneratedReportRecord> generated = new List<GeneratedReportRecord>();
                    
                    // A missing directory gives an empty list, which then clears GeneratedReports.
                    if (!Directory.Exists(targetDir)) 
                    {
                        return generated;
                    }
                    
                    // Load files in current folder
                    var files = Directory.GetFiles(targetDir);
                    foreach (var file in files)
                    {
                        var ext = Path.GetExtension(file).ToLower();
                        // Extensions are lowercased before comparing, so ".PDF" matches. Only
                        // files directly in the folder are listed; the scan does not recurse.
                        if (ext == ".pdf" || ext == ".xlsx" || ext == ".csv" || ext == ".html" || ext == ".htm")
                        {
                            generated.Add(new GeneratedReportRecord { FilePath = file, FileName = Path.GetFileName(file), GeneratedAt = File.GetCreationTime(file) });
                        }
                    }
                    
                    // Load subfolders (OneClick_ and OneClickDeep_)
                    var subfolders = Directory.GetDirectories(targetDir);
                    foreach (var folder in subfolders)
                    {
                        var folderName = Path.GetFileName(folder);
                        // Only subfolders whose names start with these case-sensitive prefixes are
                        // scanned. All other subfolders are skipped.
                        if (folderName.StartsWith("OneClick_") || folderName.StartsWith("OneClickDeep_"))
                        {
                            var subFiles = Directory.GetFiles(folder);
                            foreach (var file in subFiles)
                            {
                                var ext = Path.GetExtension(file).ToLower();
                                if (ext == ".pdf" || ext == ".xlsx" || ext == ".csv" || ext == ".html" || ext == ".htm")
                                {
                                    generated.Add(new GeneratedReportRecord { FilePath = file, FileName = Path.GetFileName(file), GeneratedAt = File.GetCreationTime(file) });
                                }
                            }
                            
                            // Grab images subfolder contents too
                            var imgFolder = Path.Combine(folder, "images");
                            // The images folder is checked only inside the prefixed subfolders,
                            // and only picture extensions are taken from it.
                            if (Directory.Exists(imgFolder))
                            {
                                var imgFiles = Directory.GetFiles(imgFolder);
                                foreach (var file in imgFiles)
                                {
                                    var ext = Path.GetExtension(file).ToLower();
                                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp")
                                    {
                                        generated.Add(new GeneratedReportRecord { FilePath = file, FileName = Path.GetFileName(file), GeneratedAt = File.GetCreationTime(file) });
                                    }
                                }
                            }
                        }
                    }
                    
                    // Newest first by GeneratedAt, mixing reports and images from all folders.
                    generated = generated.OrderByDescending(f => f.GeneratedAt).ToList();
                    return generated;
                });
                
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // The collection is cleared and refilled on the UI thread, in the newest-first
                    // order set by file creation time.
                    GeneratedReports.Clear(); foreach (var g in generated) GeneratedReports.Add(g);
                });
            }
            catch { }
        }
    }
}
