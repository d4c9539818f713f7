/*
 * Holds the bindable WPF state of the main window for the keyword, backlink, site-audit,
 * competitor, license, account and broadcast areas. Most setters store the value and call
 * OnPropertyChanged for that property and for each computed property derived from it, so bindings
 * on derived values such as CanAuditAgain or ShowProActiveBadge refresh along with their sources.
 * Some setters reach further. The sidebar and inspector fold each other away, and selecting an
 * audit row opens the inspector. Page-size and page changes call RefreshPagedResults, and the
 * severity filter calls ApplySeverityFilter. The commands are get-only properties, so they can
 * only be assigned in a constructor or initializer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;

using SEOTool.Models;
using SEOTool.Services;
using SEOTool.Services.Licensing;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// These service fields are not readonly, so they can be reassigned after construction.
        /// </summary>
        private KeywordService _keywordService;
        private CompetitorService _competitorService;

        /// <summary>
        /// There is no equality check, so every assignment raises PropertyChanged and then calls
        /// RebuildServices, even when the same instance is assigned again.
        /// </summary>
        public ApiSettings ApiSettings
        {
            get => _apiSettings;
            set { _apiSettings = value; OnPropertyChanged(nameof(ApiSettings)); RebuildServices(); }
        }
        /// <summary>
        /// Get-only auto-properties, like all the ICommand members here, can only be set in a
        /// constructor or initializer.
        /// </summary>
        public ICommand OpenApiSettingsCommand { get; }


        #region Keyword Tool

        private string _keywordInput;
        /// <summary>
        /// Like the other plain properties in this class, the setter raises PropertyChanged on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        public string KeywordInput
        {
            get => _keywordInput;
            set { _keywordInput = value; OnPropertyChanged(nameof(KeywordInput)); }
        }

        private bool _isKeywordLoading;
        public bool IsKeywordLoading
        {
            get => _isKeywordLoading;
            set { _isKeywordLoading = value; OnPropertyChanged(nameof(IsKeywordLoading)); }
        }

        private string _keywordStatus;
        public string KeywordStatus
        {
            get => _keywordStatus;
            set { _keywordStatus = value; OnPropertyChanged(nameof(KeywordStatus)); }
        }

        public ICommand KeywordSearchCommand { get; }
        public ICommand ExportKeywordsCommand { get; }

        #endregion

        #region Backlink Checker

        /// <summary>
        /// The backlink fields mirror the keyword fields: input text, a loading flag and a status
        /// line, each with no checks in its setter.
        /// </summary>
        private string _backlinkInput;
        public string BacklinkInput
        {
            get => _backlinkInput;
            set { _backlinkInput = value; OnPropertyChanged(nameof(BacklinkInput)); }
        }

        private bool _isBacklinkLoading;
        public bool IsBacklinkLoading
        {
            get => _isBacklinkLoading;
            set { _isBacklinkLoading = value; OnPropertyChanged(nameof(IsBacklinkLoading)); }
        }

        private string _backlinkStatus;
        public string BacklinkStatus
        {
            get => _backlinkStatus;
            set { _backlinkStatus = value; OnPropertyChanged(nameof(BacklinkStatus)); }
        }

        public ICommand BacklinkCheckCommand { get; }
        public ICommand ExportBacklinksCommand { get; }

        #endregion

        #region Site Audit

        private string _auditInput;
        public string AuditInput
        {
            get => _auditInput;
            set { _auditInput = value; OnPropertyChanged(nameof(AuditInput)); }
        }

        /// <summary>
        /// CanAuditAgain is computed from this flag, so its change is raised here as well.
        /// Otherwise a bound "audit again" button would keep its old enabled state.
        /// </summary>
        private bool _isAuditLoading;
        public bool IsAuditLoading
        {
            get => _isAuditLoading;
            set { 
                _isAuditLoading = value; 
                OnPropertyChanged(nameof(IsAuditLoading));
                OnPropertyChanged(nameof(CanAuditAgain));
            }
        }

        /// <summary>
        /// This also raises CanAuditAgain, because that flag is one of its two inputs besides the
        /// result count.
        /// </summary>
        private bool _hasCompletedAudit;
        public bool HasCompletedAudit
        {
            get => _hasCompletedAudit;
            set { 
                _hasCompletedAudit = value; 
                OnPropertyChanged(nameof(HasCompletedAudit));
                OnPropertyChanged(nameof(CanAuditAgain));
            }
        }

        /// <summary>
        /// The audit must be idle, and either an audit has completed or rows are present. For
        /// example, loading false, HasCompletedAudit false and 3 results gives true. Loading true
        /// gives false whatever the other values are.
        /// </summary>
        public bool CanAuditAgain => !IsAuditLoading && (HasCompletedAudit || AuditResults.Count > 0);

        private string _auditStatus;
        public string AuditStatus
        {
            get => _auditStatus;
            set { _auditStatus = value; OnPropertyChanged(nameof(AuditStatus)); }
        }

        /// <summary>
        /// The value is stored as given, with no clamping to a percent range.
        /// </summary>
        private int _auditProgress;
        public int AuditProgress
        {
            get => _auditProgress;
            set { _auditProgress = value; OnPropertyChanged(nameof(AuditProgress)); }
        }

        private int _auditPageCount;
        public int AuditPageCount
        {
            get => _auditPageCount;
            set { _auditPageCount = value; OnPropertyChanged(nameof(AuditPageCount)); }
        }

        /// <summary>
        /// The four crawl counters are set independently. Nothing here enforces that audited,
        /// pending and failed add up to discovered.
        /// </summary>
        private int _crawlDiscoveredCount;
        public int CrawlDiscoveredCount
        {
            get => _crawlDiscoveredCount;
            set { _crawlDiscoveredCount = value; OnPropertyChanged(nameof(CrawlDiscoveredCount)); }
        }

        private int _crawlAuditedCount;
        public int CrawlAuditedCount
        {
            get => _crawlAuditedCount;
            set { _crawlAuditedCount = value; OnPropertyChanged(nameof(CrawlAuditedCount)); }
        }

        private int _crawlPendingCount;
        public int CrawlPendingCount
        {
            get => _crawlPendingCount;
            set { _crawlPendingCount = value; OnPropertyChanged(nameof(CrawlPendingCount)); }
        }

        private int _crawlFailedCount;
        public int CrawlFailedCount
        {
            get => _crawlFailedCount;
            set { _crawlFailedCount = value; OnPropertyChanged(nameof(CrawlFailedCount)); }
        }

        /// <summary>
        /// These crawl timing strings are preformatted. The view model stores them as given and
        /// does no time or rate arithmetic itself.
        /// </summary>
        public string CrawlElapsedTimeText
        {
            get => _crawlElapsedTimeText;
            set { _crawlElapsedTimeText = value; OnPropertyChanged(nameof(CrawlElapsedTimeText)); }
        }

        public string CrawlEtaText
        {
            get => _crawlEtaText;
            set { _crawlEtaText = value; OnPropertyChanged(nameof(CrawlEtaText)); }
        }

        public string CrawlCompletionEstimateText
        {
            get => _crawlCompletionEstimateText;
            set { _crawlCompletionEstimateText = value; OnPropertyChanged(nameof(CrawlCompletionEstimateText)); }
        }

        public string CrawlCurrentRateText
        {
            get => _crawlCurrentRateText;
            set { _crawlCurrentRateText = value; OnPropertyChanged(nameof(CrawlCurrentRateText)); }
        }

        public string CrawlStateText
        {
            get => _crawlStateText;
            set { _crawlStateText = value; OnPropertyChanged(nameof(CrawlStateText)); }
        }

        /// <summary>
        /// The warning flag and its text are separate properties, so setting the text alone does
        /// not show the banner.
        /// </summary>
        private bool _showResourceWarning;
        public bool ShowResourceWarning
        {
            get => _showResourceWarning;
            set { _showResourceWarning = value; OnPropertyChanged(nameof(ShowResourceWarning)); }
        }

        public string ResourceWarningText
        {
            get => _resourceWarningText;
            set { _resourceWarningText = value; OnPropertyChanged(nameof(ResourceWarningText)); }
        }

        public ICommand DismissResourceWarningCommand { get; }

        /// <summary>
        /// This has no backing field. It reads and writes the shared ApiSettings.Instance, and it
        /// calls Save only when the value actually changes. Assigning the current value does
        /// nothing, not even a notification. On a change it also raises the two labels derived from
        /// it.
        /// </summary>
        public bool PlayAuditCompleteSound
        {
            get => ApiSettings.Instance.PlayAuditCompleteSound;
            set
            {
                if (ApiSettings.Instance.PlayAuditCompleteSound != value)
                {
                    ApiSettings.Instance.PlayAuditCompleteSound = value;
                    ApiSettings.Instance.Save();
                    OnPropertyChanged(nameof(PlayAuditCompleteSound));
                    OnPropertyChanged(nameof(AuditSoundButtonText));
                    OnPropertyChanged(nameof(AuditSoundIcon));
                }
            }
        }

        /// <summary>
        /// For example, PlayAuditCompleteSound true yields "🔔 Sound Alert: ON" here and "🔔" as the
        /// icon.
        /// </summary>
        public string AuditSoundButtonText => PlayAuditCompleteSound ? "🔔 Sound Alert: ON" : "🔕 Sound Alert: OFF";
        public string AuditSoundIcon => PlayAuditCompleteSound ? "🔔" : "🔕";

        /// <summary>
        /// The banner flag is separate from AuditCompleteNotificationText. A caller sets the text
        /// and then shows the banner.
        /// </summary>
        private bool _showAuditCompleteBanner;
        public bool ShowAuditCompleteBanner
        {
            get => _showAuditCompleteBanner;
            set { _showAuditCompleteBanner = value; OnPropertyChanged(nameof(ShowAuditCompleteBanner)); }
        }

        public string AuditCompleteNotificationText
        {
            get => _auditCompleteNotificationText;
            set { _auditCompleteNotificationText = value; OnPropertyChanged(nameof(AuditCompleteNotificationText)); }
        }

        public ICommand ToggleAuditSoundCommand { get; }
        public ICommand DismissAuditCompleteBannerCommand { get; }

        /// <summary>
        /// Both the button label and the enable flag derive from this value, so each is raised
        /// here. While exporting, the button reads "Generating ZIP..." and is disabled.
        /// </summary>
        private bool _isImageZipExporting;
        public bool IsImageZipExporting
        {
            get => _isImageZipExporting;
            set
            {
                _isImageZipExporting = value;
                OnPropertyChanged(nameof(IsImageZipExporting));
                OnPropertyChanged(nameof(ImageZipButtonText));
                OnPropertyChanged(nameof(CanExportOptimizedImages));
            }
        }

        private int _imageZipExportProgress;
        public int ImageZipExportProgress
        {
            get => _imageZipExportProgress;
            set { _imageZipExportProgress = value; OnPropertyChanged(nameof(ImageZipExportProgress)); }
        }

        public string ImageZipExportStatus
        {
            get => _imageZipExportStatus;
            set { _imageZipExportStatus = value; OnPropertyChanged(nameof(ImageZipExportStatus)); }
        }

        public string ImageZipButtonText => IsImageZipExporting ? "Generating ZIP..." : "🖼  Image ZIP";
        public bool CanExportOptimizedImages => !IsImageZipExporting;

        /// <summary>
        /// This starts null and holds the token source of an audit run, so that run can be
        /// cancelled. It is separate from _sitemapCts.
        /// </summary>
        private CancellationTokenSource? _auditCts;
        /// <summary>
        /// The pause state has no public property here. CanPauseResume and PauseButtonText only
        /// drive the button and are not derived from this field.
        /// </summary>
        private bool _isAuditPaused = false;
        private bool _canPauseResume = false;
        public bool CanPauseResume
        {
            get => _canPauseResume;
            set { _canPauseResume = value; OnPropertyChanged(nameof(CanPauseResume)); }
        }

        public string PauseButtonText
        {
            get => _pauseButtonText;
            set { _pauseButtonText = value; OnPropertyChanged(nameof(PauseButtonText)); }
        }

        private bool _canStop = false;
        public bool CanStop
        {
            get => _canStop;
            set { _canStop = value; OnPropertyChanged(nameof(CanStop)); }
        }

        /// <summary>
        /// UseSitemapMode and UseSpiderMode are two views of one field, _useSitemapMode. Each
        /// setter raises both, so paired radio buttons stay in step. For example, setting
        /// UseSpiderMode to false sets UseSitemapMode to true.
        /// </summary>
        public bool UseSitemapMode
        {
            get => _useSitemapMode;
            set { _useSitemapMode = value; OnPropertyChanged(nameof(UseSitemapMode)); OnPropertyChanged(nameof(UseSpiderMode)); }
        }

        public bool UseSpiderMode
        {
            get => !_useSitemapMode;
            set { _useSitemapMode = !value; OnPropertyChanged(nameof(UseSpiderMode)); OnPropertyChanged(nameof(UseSitemapMode)); }
        }

        /// <summary>
        /// Availability is tracked alone. Setting it false does not switch the selected mode back
        /// to spider.
        /// </summary>
        private bool _sitemapModeAvailable = false;
        public bool SitemapModeAvailable
        {
            get => _sitemapModeAvailable;
            set { _sitemapModeAvailable = value; OnPropertyChanged(nameof(SitemapModeAvailable)); }
        }

        /// <summary>
        /// This is guarded by an inequality check. A real change raises the three Is*Mode flags,
        /// which are all computed from this single value.
        /// </summary>
        public CrawlMode SelectedCrawlMode
        {
            get => _selectedCrawlMode;
            set
            {
                if (_selectedCrawlMode != value)
                {
                    _selectedCrawlMode = value;
                    OnPropertyChanged(nameof(SelectedCrawlMode));
                    OnPropertyChanged(nameof(IsDeepAuditMode));
                    OnPropertyChanged(nameof(IsBalancedMode));
                    OnPropertyChanged(nameof(IsFastMode));
                }
            }
        }

        /// <summary>
        /// Each Is*Mode setter ignores false. Unchecking one radio button leaves the mode
        /// unchanged, and only setting another flag to true moves SelectedCrawlMode. For example,
        /// IsFastMode = true makes IsDeepAuditMode and IsBalancedMode read false.
        /// </summary>
        public bool IsDeepAuditMode
        {
            get => _selectedCrawlMode == CrawlMode.DeepAudit;
            set { if (value) SelectedCrawlMode = CrawlMode.DeepAudit; }
        }

        public bool IsBalancedMode
        {
            get => _selectedCrawlMode == CrawlMode.Balanced;
            set { if (value) SelectedCrawlMode = CrawlMode.Balanced; }
        }

        public bool IsFastMode
        {
            get => _selectedCrawlMode == CrawlMode.Fast;
            set { if (value) SelectedCrawlMode = CrawlMode.Fast; }
        }

        public SiteInfo SiteInfo
        {
            get => _siteInfo;
            set { _siteInfo = value; OnPropertyChanged(nameof(SiteInfo)); }
        }

        /// <summary>
        /// AuditSummary and DashboardSummary are independent slots. Setting one does not touch the
        /// other.
        /// </summary>
        public AuditSummary? AuditSummary
        {
            get => _auditSummary;
            set { _auditSummary = value; OnPropertyChanged(nameof(AuditSummary)); }
        }

        public AuditSummary? DashboardSummary
        {
            get => _dashboardSummary;
            set { _dashboardSummary = value; OnPropertyChanged(nameof(DashboardSummary)); }
        }

        /// <summary>
        /// This setter and the IsInspectorOpen setter fold each other away, and the mutual calls
        /// terminate. Expanding the sidebar sets the inspector to false, and closing the inspector
        /// never touches the sidebar. The same holds in the other direction. Each setter is also
        /// guarded by an inequality check.
        /// </summary>
        public bool IsSidebarExpanded
        {
            get => _isSidebarExpanded;
            set
            {
                if (_isSidebarExpanded != value)
                {
                    _isSidebarExpanded = value;
                    OnPropertyChanged(nameof(IsSidebarExpanded));
                    OnPropertyChanged(nameof(SidebarWidth));
                    OnPropertyChanged(nameof(SidebarToggleIcon));

                    // Close the inspector when the sidebar is expanded
                    if (_isSidebarExpanded && _isInspectorOpen)
                    {
                        IsInspectorOpen = false;
                    }
                }
            }
        }

        /// <summary>
        /// GridLength with a number is a fixed width in device-independent pixels: 220 when
        /// expanded, 64 when collapsed.
        /// </summary>
        public GridLength SidebarWidth => _isSidebarExpanded ? new GridLength(220) : new GridLength(64);
        public string SidebarToggleIcon => _isSidebarExpanded ? "◀" : "▶";

        public ICommand ToggleSidebarCommand { get; }

        private bool _isInspectorOpen = false;
        /// <summary>
        /// This is guarded by an inequality check. Opening the inspector collapses the sidebar, but
        /// closing it leaves the sidebar as it is.
        /// </summary>
        public bool IsInspectorOpen
        {
            get => _isInspectorOpen;
            set
            {
                if (_isInspectorOpen != value)
                {
                    _isInspectorOpen = value;
                    OnPropertyChanged(nameof(IsInspectorOpen));
                    OnPropertyChanged(nameof(IsDetailVisible));

                    // Always shrink the sidebar when the inspector slides open
                    if (_isInspectorOpen && _isSidebarExpanded)
                    {
                        IsSidebarExpanded = false;
                    }
                }
            }
        }

        public ICommand OpenInspectorCommand { get; }
        public ICommand CloseInspectorCommand { get; }

        /// <summary>
        /// There is no equality check, so every assignment calls ApplySeverityFilter. The value
        /// "All" means no filtering, as FilteredAuditResultsCount shows.
        /// </summary>
        public string SeverityFilter
        {
            get => _severityFilter;
            set
            {
                _severityFilter = value;
                OnPropertyChanged(nameof(SeverityFilter));
                ApplySeverityFilter();
            }
        }

        /// <summary>
        /// Zero, negative and unchanged sizes are ignored. On a real change the page resets to 1
        /// through the field, which bypasses the CurrentTablePage setter, and then the table is
        /// refreshed.
        /// </summary>
        public int SelectedPageSize
        {
            get => _selectedPageSize;
            set
            {
                if (_selectedPageSize != value && value > 0)
                {
                    _selectedPageSize = value;
                    OnPropertyChanged(nameof(SelectedPageSize));
                    _currentTablePage = 1;
                    RefreshPagedResults();
                }
            }
        }

        /// <summary>
        /// The requested value is compared before clamping, then clamped to between 1 and max(1,
        /// TotalTablePages). For example, with 5 pages, 9 becomes 5 and 0 becomes 1. With 0 pages,
        /// any value becomes 1.
        /// </summary>
        public int CurrentTablePage
        {
            get => _currentTablePage;
            set
            {
                if (_currentTablePage != value)
                {
                    _currentTablePage = Math.Clamp(value, 1, Math.Max(1, TotalTablePages));
                    OnPropertyChanged(nameof(CurrentTablePage));
                    RefreshPagedResults();
                }
            }
        }

        /// <summary>
        /// Only this class can set the page total. A change raises the two navigation flags and the
        /// page label, since all three depend on it.
        /// </summary>
        public int TotalTablePages
        {
            get => _totalTablePages;
            private set
            {
                if (_totalTablePages != value)
                {
                    _totalTablePages = value;
                    OnPropertyChanged(nameof(TotalTablePages));
                    OnPropertyChanged(nameof(HasPreviousPage));
                    OnPropertyChanged(nameof(HasNextPage));
                    OnPropertyChanged(nameof(PageNumberDisplayText));
                }
            }
        }

        /// <summary>
        /// For example, on page 3 of 5 both flags are true, and on page 5 of 5 only HasPreviousPage
        /// is true.
        /// </summary>
        public bool HasPreviousPage => _currentTablePage > 1;
        public bool HasNextPage => _currentTablePage < _totalTablePages;
        public string PageNumberDisplayText => $"Page {_currentTablePage} of {_totalTablePages}";

        public string PaginationStatusText
        {
            get => _paginationStatusText;
            private set { _paginationStatusText = value; OnPropertyChanged(nameof(PaginationStatusText)); }
        }

        /// <summary>
        /// This is recomputed on each read. Any filter other than "All" counts rows whose Severity
        /// equals it exactly, case included. For example, "High" over rows High, Low and High gives
        /// 2.
        /// </summary>
        public int FilteredAuditResultsCount
        {
            get
            {
                if (SeverityFilter == "All") return AuditResults.Count;
                return AuditResults.Count(r => r.Severity == SeverityFilter);
            }
        }

        public ICommand NextPageCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand FirstPageCommand { get; }
        public ICommand LastPageCommand { get; }

        private SiteAuditResult? _selectedAuditResult;
        /// <summary>
        /// Selecting a non-null row opens the inspector, which in turn collapses the sidebar.
        /// Clearing the selection hides the detail but leaves the inspector open.
        /// </summary>
        public SiteAuditResult? SelectedAuditResult
        {
            get => _selectedAuditResult;
            set
            {
                _selectedAuditResult = value;
                OnPropertyChanged(nameof(SelectedAuditResult));
                OnPropertyChanged(nameof(IsDetailVisible));

                // Automatically pop the inspector open when any row is selected
                if (value != null)
                {
                    IsInspectorOpen = true;
                }
            }
        }

        public bool IsDetailVisible => _selectedAuditResult != null;

        public ICommand SiteAuditCommand { get; }
        public ICommand AuditAgainCommand { get; }
        public ICommand PauseAuditCommand { get; }
        public ICommand StopAuditCommand { get; }
        public ICommand ExportAuditCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand ExportAuditPdfCommand { get; }
        public ICommand ExportPagePdfCommand { get; }
        public ICommand ExportHtmlCommand { get; }
        public ICommand ExportOptimizedImagesCommand { get; }
        public ICommand AddProjectDomainCommand { get; }
        public ICommand OpenProjectAuditCommand { get; }
        public ICommand StartAuditCommand { get; }
        public ICommand DeleteProjectCommand { get; }

        /// <summary>
        /// On a real change the new mode is pushed to _crawlerService before the notification, so
        /// the crawler already has it when bindings react.
        /// </summary>
        public JsRenderMode SelectedJsRenderMode
        {
            get => _selectedJsRenderMode;
            set
            {
                if (_selectedJsRenderMode != value)
                {
                    _selectedJsRenderMode = value;
                    _crawlerService.JsRenderMode = value;
                    OnPropertyChanged(nameof(SelectedJsRenderMode));
                }
            }
        }

        /// <summary>
        /// Each read builds a fresh sequence. Enum.GetValues lists the values in ascending order of
        /// their underlying numbers.
        /// </summary>
        public IEnumerable<JsRenderMode> AvailableJsRenderModes => Enum.GetValues(typeof(JsRenderMode)).Cast<JsRenderMode>();

        /// <summary>
        /// The installed flag, the installing flag and the status text are independent. Callers
        /// keep them consistent.
        /// </summary>
        private bool _isChromiumInstalled;
        public bool IsChromiumInstalled
        {
            get => _isChromiumInstalled;
            set { _isChromiumInstalled = value; OnPropertyChanged(nameof(IsChromiumInstalled)); }
        }

        private bool _isInstallingBrowser;
        public bool IsInstallingBrowser
        {
            get => _isInstallingBrowser;
            set { _isInstallingBrowser = value; OnPropertyChanged(nameof(IsInstallingBrowser)); }
        }

        public string BrowserStatusText
        {
            get => _browserStatusText;
            set { _browserStatusText = value; OnPropertyChanged(nameof(BrowserStatusText)); }
        }

        public ICommand InstallChromiumCommand { get; }

        private ProjectRecord? _selectedProject;
        public ProjectRecord? SelectedProject
        {
            get => _selectedProject;
            set { _selectedProject = value; OnPropertyChanged(nameof(SelectedProject)); }
        }

        private ProjectRecord? _selectedDashboardProject;
        /// <summary>
        /// This is guarded by an inequality check. A non-null project also becomes SelectedProject
        /// and starts the comparison load. The task is discarded, so the setter returns before the
        /// load finishes. Setting null clears only the dashboard selection, and SelectedProject
        /// keeps its old value.
        /// </summary>
        public ProjectRecord? SelectedDashboardProject
        {
            get => _selectedDashboardProject;
            set { 
                if (_selectedDashboardProject != value) {
                    _selectedDashboardProject = value; 
                    OnPropertyChanged(nameof(SelectedDashboardProject));
                    if (value != null)
                    {
                        SelectedProject = value;
                        _ = LoadDashboardProjectComparisonAsync(value);
                    }
                }
            }
        }

        /// <summary>
        /// All three derived members read from this object, so replacing it raises each of them.
        /// </summary>
        public CrawlComparisonModel CrawlComparison
        {
            get => _crawlComparison;
            set 
            { 
                _crawlComparison = value; 
                OnPropertyChanged(nameof(CrawlComparison));
                OnPropertyChanged(nameof(HasCrawlComparison));
                OnPropertyChanged(nameof(HasLatestCrawl));
                OnPropertyChanged(nameof(CrawlComparisonTrendBrush));
            }
        }

        public bool HasCrawlComparison => CrawlComparison.HasComparison;
        public bool HasLatestCrawl => CrawlComparison.HasLatest;
        /// <summary>
        /// The hex string is converted anew on each read. If ConvertFrom returns null, or throws on
        /// a malformed string, Gray is used instead. For example, "#FF0000" yields a red brush.
        /// </summary>
        public System.Windows.Media.SolidColorBrush CrawlComparisonTrendBrush
        {
            get
            {
                try
                {
                    return (System.Windows.Media.SolidColorBrush)(new System.Windows.Media.BrushConverter().ConvertFrom(CrawlComparison.TrendColorHex)
                    ?? System.Windows.Media.Brushes.Gray);
                }
                catch { return System.Windows.Media.Brushes.Gray; }
            }
        }

        public string NewProjectDomainInput
        {
            get => _newProjectDomainInput;
            set { _newProjectDomainInput = value; OnPropertyChanged(nameof(NewProjectDomainInput)); }
        }

        /// <summary>
        /// HasAddProjectStatus is derived here, so a whitespace-only message counts as no status
        /// and hides its display.
        /// </summary>
        public string AddProjectStatusMessage
        {
            get => _addProjectStatusMessage;
            set { _addProjectStatusMessage = value; OnPropertyChanged(nameof(AddProjectStatusMessage)); OnPropertyChanged(nameof(HasAddProjectStatus)); }
        }

        public bool HasAddProjectStatus => !string.IsNullOrWhiteSpace(AddProjectStatusMessage);

        /// <summary>
        /// This is nullable, so "no session" is represented by null rather than a sentinel id.
        /// </summary>
        private int? _currentSessionId;
        public int? CurrentSessionId
        {
            get => _currentSessionId;
            set { _currentSessionId = value; OnPropertyChanged(nameof(CurrentSessionId)); }
        }

        public LighthouseReport? LighthouseReport
        {
            get => _lighthouseReport;
            set { _lighthouseReport = value; OnPropertyChanged(nameof(LighthouseReport)); }
        }

        private bool _isLighthouseLoading;
        /// <summary>
        /// The Lighthouse loading flag, status text and report are set separately. Nothing here
        /// clears the report when loading starts.
        /// </summary>
        public bool IsLighthouseLoading
        {
            get => _isLighthouseLoading;
            set { _isLighthouseLoading = value; OnPropertyChanged(nameof(IsLighthouseLoading)); }
        }

        public string? LighthouseStatus
        {
            get => _lighthouseStatus;
            set { _lighthouseStatus = value; OnPropertyChanged(nameof(LighthouseStatus)); }
        }

        public ICommand RunLiveLighthouseCommand { get; }

        public SitePerformanceSummary? SitePerformance
        {
            get => _sitePerformance;
            set { _sitePerformance = value; OnPropertyChanged(nameof(SitePerformance)); }
        }

        #endregion

        #region Competitor Intelligence

        /// <summary>
        /// The competitor fields follow the same pattern as keyword and backlink: input, loading
        /// flag and status, with plain setters.
        /// </summary>
        private string _competitorInput;
        public string CompetitorInput
        {
            get => _competitorInput;
            set { _competitorInput = value; OnPropertyChanged(nameof(CompetitorInput)); }
        }

        private bool _isCompetitorLoading;
        public bool IsCompetitorLoading
        {
            get => _isCompetitorLoading;
            set { _isCompetitorLoading = value; OnPropertyChanged(nameof(IsCompetitorLoading)); }
        }

        private string _competitorStatus;
        public string CompetitorStatus
        {
            get => _competitorStatus;
            set { _competitorStatus = value; OnPropertyChanged(nameof(CompetitorStatus)); }
        }

        public ICommand CompetitorAnalyzeCommand { get; }
        public ICommand ExportCompetitorsCommand { get; }

        /// <summary>
        /// The label names the theme the user would switch to. For example, when
        /// ThemeService.IsDarkTheme is true it reads "☀️  Light Mode".
        /// </summary>
        public string ThemeToggleText => ThemeService.IsDarkTheme ? "☀️  Light Mode" : "🌙  Dark Mode";

        public string LicenseBadgeText
        {
            get => _licenseBadgeText;
            set { _licenseBadgeText = value; OnPropertyChanged(nameof(LicenseBadgeText)); }
        }

        private bool _isLicenseExpired;
        /// <summary>
        /// The expired banner also depends on _showUpgradeButton, so only ShowLicenseExpiredBanner
        /// is raised besides this property.
        /// </summary>
        public bool IsLicenseExpired
        {
            get => _isLicenseExpired;
            set { _isLicenseExpired = value; OnPropertyChanged(nameof(IsLicenseExpired)); OnPropertyChanged(nameof(ShowLicenseExpiredBanner)); }
        }

        public string LicenseExpirationNotice
        {
            get => _licenseExpirationNotice;
            set { _licenseExpirationNotice = value; OnPropertyChanged(nameof(LicenseExpirationNotice)); }
        }

        /// <summary>
        /// This starts null. Callbacks of a System.Threading.Timer run on a thread-pool thread, not
        /// the WPF UI thread.
        /// </summary>
        private System.Threading.Timer? _broadcastLivePollTimer;
        private bool _showUpgradeButton;
        /// <summary>
        /// There is no equality check. Each set raises the three derived visibility flags and
        /// rebuilds the badge from LicenseClientService.Instance.CurrentState.
        /// </summary>
        public bool ShowUpgradeButton
        {
            get => _showUpgradeButton;
            set 
            { 
                _showUpgradeButton = value; 
                OnPropertyChanged(nameof(ShowUpgradeButton)); 
                OnPropertyChanged(nameof(ShowUpgradeProButton)); 
                OnPropertyChanged(nameof(ShowProActiveBadge)); 
                OnPropertyChanged(nameof(ShowLicenseExpiredBanner));
                UpdateLicenseBadge(SEOTool.Services.Licensing.LicenseClientService.Instance.CurrentState);
            }
        }

        private bool _isProActive;
        /// <summary>
        /// This is guarded by an inequality check. Only the two flags that read _isProActive are
        /// raised, and the expired banner does not depend on it.
        /// </summary>
        public bool IsProActive
        {
            get => _isProActive;
            set
            {
                if (_isProActive != value)
                {
                    _isProActive = value;
                    OnPropertyChanged(nameof(IsProActive));
                    OnPropertyChanged(nameof(ShowUpgradeProButton));
                    OnPropertyChanged(nameof(ShowProActiveBadge));
                }
            }
        }

        /// <summary>
        /// All three visibility flags require _showUpgradeButton. For example, Pro active with the
        /// button allowed shows the badge and hides the upgrade button. With the button disallowed,
        /// none of the three show.
        /// </summary>
        public bool ShowUpgradeProButton => !_isProActive && _showUpgradeButton;
        
        public bool ShowProActiveBadge => _isProActive && _showUpgradeButton;
        public bool ShowLicenseExpiredBanner => IsLicenseExpired && _showUpgradeButton;

        /// <summary>
        /// The account fields are plain string properties. Each set only notifies, with no
        /// validation or trimming.
        /// </summary>
        public string AccountFullName { get => _accountFullName; set { _accountFullName = value; OnPropertyChanged(nameof(AccountFullName)); } }

        public string AccountEmail { get => _accountEmail; set { _accountEmail = value; OnPropertyChanged(nameof(AccountEmail)); } }

        public string AccountPhone { get => _accountPhone; set { _accountPhone = value; OnPropertyChanged(nameof(AccountPhone)); } }

        public string AccountHwid { get => _accountHwid; set { _accountHwid = value; OnPropertyChanged(nameof(AccountHwid)); } }

        public string AccountNewPassword { get => _accountNewPassword; set { _accountNewPassword = value; OnPropertyChanged(nameof(AccountNewPassword)); } }

        private string _accountStatusMessage = string.Empty;
        /// <summary>
        /// HasAccountStatusMessage is derived from this message, so it is raised too. A
        /// whitespace-only message hides the banner.
        /// </summary>
        public string AccountStatusMessage 
        { 
            get => _accountStatusMessage; 
            set 
            { 
                _accountStatusMessage = value; 
                OnPropertyChanged(nameof(AccountStatusMessage)); 
                OnPropertyChanged(nameof(HasAccountStatusMessage));
            } 
        }

        public bool HasAccountStatusMessage => !string.IsNullOrWhiteSpace(AccountStatusMessage);

        private bool _accountIsStatusError;
        /// <summary>
        /// The three banner brushes are computed from this flag and are raised here, so the colours
        /// switch with the error state.
        /// </summary>
        public bool AccountIsStatusError 
        { 
            get => _accountIsStatusError; 
            set 
            { 
                _accountIsStatusError = value; 
                OnPropertyChanged(nameof(AccountIsStatusError)); 
                OnPropertyChanged(nameof(AccountStatusBannerBackground));
                OnPropertyChanged(nameof(AccountStatusBannerBorder));
                OnPropertyChanged(nameof(AccountStatusTextColor));
            } 
        }

        // Dynamic UI Binding Brushes for Account Status Banner
        public System.Windows.Media.Brush AccountStatusBannerBackground => AccountIsStatusError 
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 239, 68, 68))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 16, 185, 129));

        /// <summary>
        /// Like the background, each read builds a new brush. The background uses the same red or
        /// green at alpha 38 of 255, about 15 percent opacity, while the border is fully opaque.
        /// </summary>
        public System.Windows.Media.Brush AccountStatusBannerBorder => AccountIsStatusError 
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));

        /// <summary>
        /// The text uses the same opaque red or green as the border, so the text and the border
        /// always match.
        /// </summary>
        public System.Windows.Media.Brush AccountStatusTextColor => AccountIsStatusError 
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));

        private SEOTool.Services.Licensing.CountryOption? _selectedAccountCountry;
        /// <summary>
        /// The country summary is derived from this selection and raised with it. For example, a
        /// country named "Canada" gives "Country: Canada", and null gives an empty string.
        /// </summary>
        public SEOTool.Services.Licensing.CountryOption? SelectedAccountCountry
        {
            get => _selectedAccountCountry;
            set { _selectedAccountCountry = value; OnPropertyChanged(nameof(SelectedAccountCountry)); OnPropertyChanged(nameof(AccountCountrySummary)); }
        }

        public string AccountCountrySummary => SelectedAccountCountry == null ? string.Empty : $"Country: {SelectedAccountCountry.Name}";

        public ICommand UpdateAccountProfileCommand { get; }
        public ICommand LogoutAccountCommand { get; }

        private bool _hasActiveBroadcast;
        /// <summary>
        /// The broadcast flag, title and message are set separately. Showing the broadcast depends
        /// on HasActiveBroadcast, not on whether the text is empty.
        /// </summary>
        public bool HasActiveBroadcast
        {
            get => _hasActiveBroadcast;
            set { _hasActiveBroadcast = value; OnPropertyChanged(nameof(HasActiveBroadcast)); }
        }

        public string BroadcastTitle { get => _broadcastTitle; set { _broadcastTitle = value; OnPropertyChanged(nameof(BroadcastTitle)); } }

        public string BroadcastMessage { get => _broadcastMessage; set { _broadcastMessage = value; OnPropertyChanged(nameof(BroadcastMessage)); } }












        /// <summary>
        /// This is separate from _auditCts, so a sitemap operation and an audit run are cancelled
        /// independently.
        /// </summary>
        private System.Threading.CancellationTokenSource? _sitemapCts;

        private bool _isUpdatingAccount;
        /// <summary>
        /// This is initialized to an empty list rather than null, so readers can enumerate it
        /// before any data arrives.
        /// </summary>
        private List<GscDailyMetric> _latestGscDaily = new();
        /// <summary>
        /// These link counts start at zero and have no public properties in this part of the class.
        /// </summary>
        private int _linksToRedirectsCount;
        private int _nofollowLinksCount;
        private int _bingReportedBacklinksCount;
        private string _selectedBingSite = string.Empty;
        private bool _hasBingChartData;
        /// <summary>
        /// These Bing flags start false. They are plain fields with no change notifications.
        /// </summary>
        private bool _isBingKeyEditorOpen;

        #endregion
    }
}
