/*
 * Holds the bindable state behind several workspace areas of the main window: the broadcast
 * banner, the theme switch, the minimized background-operation indicator, the tab selection, the
 * sitemap generator, the fix workspace, the Google Search Console and Bing panels, and the
 * reporting hub. Most setters store a value and raise PropertyChanged for it. Many also raise it
 * for computed properties that read the same value, so the bindings stay in step. Some setters go
 * further: they re-run a filter, rebuild a page of results, or write straight through to
 * ApiSettings.Instance and save it. The file ends with two WMI helpers that sample machine memory
 * and processor load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Xml.XPath;
using HtmlAgilityPack;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.IO.Font;
using iText.Kernel.Font;
using System.IO.Compression;
using System.Management;
using SEOTool.Models;
using SEOTool.Services;
using SEOTool.Views;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace SEOTool.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    // =========================================================================
    // Broadcast Notification
    // =========================================================================
    private string _broadcastActionUrl = "";
    /// <summary>
    /// URL half of the optional banner action. HasBroadcastAction reads it together with
    /// BroadcastActionLabel.
    /// </summary>
    public string BroadcastActionUrl
    {
        get => _broadcastActionUrl;
        set { _broadcastActionUrl = value; OnPropertyChanged(nameof(BroadcastActionUrl)); }
    }

    private string _broadcastActionLabel = "";
    public string BroadcastActionLabel
    {
        get => _broadcastActionLabel;
        // The label setter also notifies HasBroadcastAction, because that flag is computed from
        // this label and the URL.
        set
        {
            _broadcastActionLabel = value; OnPropertyChanged(nameof(BroadcastActionLabel));
            OnPropertyChanged(nameof(HasBroadcastAction));
        }
    }

    private int _broadcastId;
    /// <summary>
    /// Identifier of the broadcast being shown. DismissBroadcast copies it into
    /// _lastDismissedBroadcastId when the user closes the banner.
    /// </summary>
    public int BroadcastId
    {
        get => _broadcastId;
        set { _broadcastId = value; OnPropertyChanged(nameof(BroadcastId)); }
    }

    public string BroadcastType
    {
        get => _broadcastType;
        set { _broadcastType = value; OnPropertyChanged(nameof(BroadcastType)); }
    }

    private string _broadcastImageUrl = "";
    public string BroadcastImageUrl
    {
        get => _broadcastImageUrl;
        // HasBroadcastImage is derived from this URL, so it is notified here as well, and image
        // bindings appear or disappear with it.
        set { _broadcastImageUrl = value; OnPropertyChanged(nameof(BroadcastImageUrl)); OnPropertyChanged(nameof(HasBroadcastImage)); }
    }

    /// <summary>
    /// A URL that is only whitespace counts as no image, so a blank value never produces an empty
    /// image element.
    /// </summary>
    public bool HasBroadcastImage => !string.IsNullOrWhiteSpace(BroadcastImageUrl);

    /// <summary>
    /// Remembers which broadcast was closed by storing its current BroadcastId, then hides the
    /// banner through HasActiveBroadcast. BroadcastId and the other banner values are left as they
    /// are.
    /// </summary>
    public void DismissBroadcast()
    {
        _lastDismissedBroadcastId = BroadcastId;
        HasActiveBroadcast = false;
    }

    /// <summary>
    /// The action shows only when both URL and label are non-empty. Unlike HasBroadcastImage this
    /// uses IsNullOrEmpty, so a label of a single space still counts as present.
    /// </summary>
    public bool HasBroadcastAction => !string.IsNullOrEmpty(BroadcastActionUrl) && !string.IsNullOrEmpty(BroadcastActionLabel);

    // =========================================================================
    // Theme Toggle
    // =========================================================================
    public bool IsDarkTheme
    {
        // There is no backing field. The value is read from ThemeService each time, so this
        // property cannot disagree with the theme that is actually applied.
        get => ThemeService.IsDarkTheme;
        set
        {
            // The equality guard skips re-applying the theme and raising events when nothing
            // changes. It also makes the IsLightTheme setter harmless when it asks for the theme
            // already in use.
            if (ThemeService.IsDarkTheme != value)
            {
                ThemeService.SetTheme(value);
                // All three notifications go out together because IsLightTheme and ThemeToggleText
                // depend on the same ThemeService flag.
                OnPropertyChanged(nameof(IsDarkTheme));
                OnPropertyChanged(nameof(IsLightTheme));
                OnPropertyChanged(nameof(ThemeToggleText));
            }
        }
    }

    /// <summary>
    /// Mirror of IsDarkTheme, so a pair of radio buttons can each bind to their own boolean.
    /// </summary>
    public bool IsLightTheme
    {
        get => !ThemeService.IsDarkTheme;
        set
        {
            // Setting true selects light and setting false selects dark, both through IsDarkTheme.
            // For example, unchecking the light option switches the app to dark.
            if (value) IsDarkTheme = false; // Switching to Light
            else IsDarkTheme = true;
        }
    }

    public ICommand ToggleThemeCommand { get; }

    // =========================================================================
    // Background Operation Progress Persistence
    // =========================================================================
    private bool _hasActiveBackgroundOperation;
    /// <summary>
    /// Shows the minimized-operation indicator. It becomes true only through the MinimizeRequested
    /// handler attached in RegisterActiveBackgroundOperation. ClearActiveBackgroundOperation sets
    /// it false.
    /// </summary>
    public bool HasActiveBackgroundOperation
    {
        get => _hasActiveBackgroundOperation;
        set { _hasActiveBackgroundOperation = value; OnPropertyChanged(nameof(HasActiveBackgroundOperation)); }
    }

    private string _backgroundOperationTitle = "";
    public string BackgroundOperationTitle
    {
        get => _backgroundOperationTitle;
        set { _backgroundOperationTitle = value; OnPropertyChanged(nameof(BackgroundOperationTitle)); }
    }

    private string _backgroundOperationStatus = "";
    public string BackgroundOperationStatus
    {
        get => _backgroundOperationStatus;
        set { _backgroundOperationStatus = value; OnPropertyChanged(nameof(BackgroundOperationStatus)); }
    }

    private double _backgroundOperationProgress;
    public double BackgroundOperationProgress
    {
        get => _backgroundOperationProgress;
        set { _backgroundOperationProgress = value; OnPropertyChanged(nameof(BackgroundOperationProgress)); }
    }

    private string _backgroundOperationProgressText = "";
    public string BackgroundOperationProgressText
    {
        get => _backgroundOperationProgressText;
        set { _backgroundOperationProgressText = value; OnPropertyChanged(nameof(BackgroundOperationProgressText)); }
    }

    public bool IsBackgroundOperationIndeterminate
    {
        get => _isBackgroundOperationIndeterminate;
        set { _isBackgroundOperationIndeterminate = value; OnPropertyChanged(nameof(IsBackgroundOperationIndeterminate)); }
    }

    public OperationProgressWindow? CurrentProgressWindow { get; private set; }
    public ICommand ReopenProgressWindowCommand { get; private set; }

    /// <summary>
    /// Starts tracking a running operation. It keeps the window so it can be reopened, resets the
    /// progress display to an indeterminate bar at 0 with no text, and subscribes to the window's
    /// minimize event. HasActiveBackgroundOperation is not set here, so the indicator stays hidden
    /// until the user minimizes the window.
    /// </summary>
    public void RegisterActiveBackgroundOperation(string title, string status, OperationProgressWindow window)
    {
        CurrentProgressWindow = window;
        BackgroundOperationTitle = title;
        BackgroundOperationStatus = status;
        BackgroundOperationProgress = 0;
        BackgroundOperationProgressText = "";
        IsBackgroundOperationIndeterminate = true;

        // A new handler is attached on every call and none is removed here. The lambda captures
        // this view model, so the window keeps a reference to it for as long as the subscription
        // lasts.
        window.MinimizeRequested += () => HasActiveBackgroundOperation = true;
    }

    /// <summary>
    /// The stage status is always copied. A determinate report switches the bar to determinate and
    /// copies the percentage, using 0 when ProgressPercentage is null. An indeterminate report
    /// clears the percent text but leaves BackgroundOperationProgress at its last value.
    /// </summary>
    public void UpdateBackgroundOperationProgress(OperationProgressReport report)
    {
        BackgroundOperationStatus = report.StageStatus;
        if (report.IsDeterminate)
        {
            IsBackgroundOperationIndeterminate = false;
            BackgroundOperationProgress = report.ProgressPercentage ?? 0;
            BackgroundOperationProgressText = report.ProgressPercentText;
        }
        else
        {
            IsBackgroundOperationIndeterminate = true;
            BackgroundOperationProgressText = "";
        }
    }

    /// <summary>
    /// Hides the indicator and drops the window reference, so ReopenProgressWindowCommand has
    /// nothing to reopen. The progress value, progress text and indeterminate flag keep their last
    /// values until the next registration resets them.
    /// </summary>
    public void ClearActiveBackgroundOperation()
    {
        HasActiveBackgroundOperation = false;
        CurrentProgressWindow = null;
        BackgroundOperationTitle = "";
        BackgroundOperationStatus = "";
    }

    // =========================================================================
    // Navigation
    // =========================================================================
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set { _selectedTabIndex = value; OnPropertyChanged(nameof(SelectedTabIndex)); }
    }

    // =========================================================================
    // Sitemap Generator
    // =========================================================================
    public string SitemapGenUrl
    {
        get => _sitemapGenUrl;
        set { _sitemapGenUrl = value; OnPropertyChanged(nameof(SitemapGenUrl)); }
    }

    private bool _isSitemapGenRunning;
    /// <summary>
    /// Running state of the sitemap crawl. CanStartSitemapGen is notified too, since the start
    /// controls bind to that inverse flag.
    /// </summary>
    public bool IsSitemapGenRunning
    {
        get => _isSitemapGenRunning;
        set { _isSitemapGenRunning = value; OnPropertyChanged(nameof(IsSitemapGenRunning)); OnPropertyChanged(nameof(CanStartSitemapGen)); }
    }

    /// <summary>
    /// Always the exact opposite of IsSitemapGenRunning. It has no field of its own.
    /// </summary>
    public bool CanStartSitemapGen => !IsSitemapGenRunning;

    private string _sitemapGenStatus = "Ready to generate sitemap...";
    public string SitemapGenStatus
    {
        get => _sitemapGenStatus;
        set { _sitemapGenStatus = value; OnPropertyChanged(nameof(SitemapGenStatus)); }
    }

    private int _sitemapGenProgress;
    public int SitemapGenProgress
    {
        get => _sitemapGenProgress;
        set { _sitemapGenProgress = value; OnPropertyChanged(nameof(SitemapGenProgress)); }
    }

    private string _sitemapXmlPreview = "";
    public string SitemapXmlPreview
    {
        get => _sitemapXmlPreview;
        set { _sitemapXmlPreview = value; OnPropertyChanged(nameof(SitemapXmlPreview)); }
    }

    private string _sitemapIncludedSearchText = "";
    public string SitemapIncludedSearchText
    {
        get => _sitemapIncludedSearchText;
        // Each change to the text, one keystroke at a time from a live-bound box, immediately
        // re-runs ApplySitemapIncludedFilter on the included list.
        set { _sitemapIncludedSearchText = value; OnPropertyChanged(nameof(SitemapIncludedSearchText)); ApplySitemapIncludedFilter(); }
    }

    private string _sitemapExcludedSearchText = "";
    public string SitemapExcludedSearchText
    {
        get => _sitemapExcludedSearchText;
        // Same pattern for the excluded list, which is filtered by ApplySitemapExcludedFilter
        // independently of the included list.
        set { _sitemapExcludedSearchText = value; OnPropertyChanged(nameof(SitemapExcludedSearchText)); ApplySitemapExcludedFilter(); }
    }

    private int _sitemapTotalIncluded;
    public int SitemapTotalIncluded
    {
        get => _sitemapTotalIncluded;
        set { _sitemapTotalIncluded = value; OnPropertyChanged(nameof(SitemapTotalIncluded)); }
    }

    private int _sitemapTotalExcluded;
    public int SitemapTotalExcluded
    {
        get => _sitemapTotalExcluded;
        set { _sitemapTotalExcluded = value; OnPropertyChanged(nameof(SitemapTotalExcluded)); }
    }

    private int _sitemapTotalImages;
    public int SitemapTotalImages
    {
        get => _sitemapTotalImages;
        set { _sitemapTotalImages = value; OnPropertyChanged(nameof(SitemapTotalImages)); }
    }

    private string _sitemapDurationText = "";
    public string SitemapDurationText
    {
        get => _sitemapDurationText;
        set { _sitemapDurationText = value; OnPropertyChanged(nameof(SitemapDurationText)); }
    }

    private string _sitemapTargetTypeBadge = "";
    public string SitemapTargetTypeBadge
    {
        get => _sitemapTargetTypeBadge;
        set { _sitemapTargetTypeBadge = value; OnPropertyChanged(nameof(SitemapTargetTypeBadge)); }
    }

    // =========================================================================
    // Fix Workspace
    // =========================================================================
    private IssueTaskItem? _selectedFixTask;
    /// <summary>
    /// Currently selected fix task. Selecting it also drives which affected URL is preselected for
    /// verification.
    /// </summary>
    public IssueTaskItem? SelectedFixTask
    {
        get => _selectedFixTask;
        set
        {
            _selectedFixTask = value;
            OnPropertyChanged(nameof(SelectedFixTask));
            // HasSelectedFixTask is computed from this selection, so it must be notified for
            // detail panels to show or hide.
            OnPropertyChanged(nameof(HasSelectedFixTask));
            // Only a task with at least one affected URL changes the URL selection, which then
            // defaults to the first URL. Selecting null, or a task with an empty AffectedUrls
            // list, leaves SelectedFixAffectedUrl at whatever the previous task set.
            if (value != null && value.AffectedUrls.Count > 0)
            {
                SelectedFixAffectedUrl = value.AffectedUrls[0];
            }
        }
    }

    public bool HasSelectedFixTask => SelectedFixTask != null;

    private string _selectedFixAffectedUrl = "";
    public string SelectedFixAffectedUrl
    {
        get => _selectedFixAffectedUrl;
        set { _selectedFixAffectedUrl = value; OnPropertyChanged(nameof(SelectedFixAffectedUrl)); }
    }

    public string FixCategoryFilter
    {
        get => _fixCategoryFilter;
        // Each of the category, severity, status and search setters re-runs ApplyFixTasksFilter
        // right away, so the visible list always reflects all four criteria together.
        set { _fixCategoryFilter = value; OnPropertyChanged(nameof(FixCategoryFilter)); ApplyFixTasksFilter(); }
    }

    public string FixSeverityFilter
    {
        get => _fixSeverityFilter;
        set { _fixSeverityFilter = value; OnPropertyChanged(nameof(FixSeverityFilter)); ApplyFixTasksFilter(); }
    }

    public string FixStatusFilter
    {
        get => _fixStatusFilter;
        set { _fixStatusFilter = value; OnPropertyChanged(nameof(FixStatusFilter)); ApplyFixTasksFilter(); }
    }

    private string _fixSearchText = "";
    public string FixSearchText
    {
        get => _fixSearchText;
        set { _fixSearchText = value; OnPropertyChanged(nameof(FixSearchText)); ApplyFixTasksFilter(); }
    }

    private bool _isFixVerifying;
    public bool IsFixVerifying
    {
        get => _isFixVerifying;
        set { _isFixVerifying = value; OnPropertyChanged(nameof(IsFixVerifying)); }
    }

    private string _fixVerificationStatus = "";
    public string FixVerificationStatus
    {
        get => _fixVerificationStatus;
        set { _fixVerificationStatus = value; OnPropertyChanged(nameof(FixVerificationStatus)); }
    }

    // Computed counts
    public int FixTotalCount => FixTasks.Count;
    /// <summary>
    /// The counts are recomputed on each read by scanning FixTasks. None of the setters shown raise
    /// change notifications for them. The comparisons are exact and case-sensitive, so a task with
    /// Status "in progress" is not counted in FixInProgressCount.
    /// </summary>
    public int FixCriticalCount => FixTasks.Count(t => t.Severity == "Critical");
    public int FixInProgressCount => FixTasks.Count(t => t.Status == "In Progress");
    public int FixFixedCount => FixTasks.Count(t => t.Status == "Fixed");
    public int FixVerifiedCount => FixTasks.Count(t => t.Status == "Verified");

    // Dropdown Options
    public string[] FixStatusOptions => new[] { "New", "Planned", "In Progress", "Waiting", "Fixed", "Verifying", "Verified", "Reopened" };
    /// <summary>
    /// Like FixStatusOptions above, this builds a new array on every read. The status strings match
    /// the literals the counts compare against, so a status chosen from the dropdown is counted
    /// correctly.
    /// </summary>
    public string[] FixAssigneeOptions => new[] { "Unassigned", "Backend Developer", "Frontend Developer", "DevOps / SysAdmin", "Content Team", "SEO Specialist", "Full-Stack Dev" };

    public ICommand StartSitemapGenerationCommand { get; }
    public ICommand StopSitemapGenerationCommand { get; }
    public ICommand GenerateSitemapFromAuditCommand { get; }
    public ICommand OpenSitemapGeneratorFromAuditCommand { get; }
    public ICommand CopySitemapXmlCommand { get; }
    public ICommand ExportSitemapXmlCommand { get; }
    public ICommand ExportSitemapTxtCommand { get; }
    public ICommand ExportSitemapHtmlCommand { get; }

    // Fix Workspace Commands
    public ICommand SaveFixTaskCommand { get; }
    public ICommand VerifyFixTaskCommand { get; }
    public ICommand VerifyBatchFixedCommand { get; }
    public ICommand VerifySelectedUrlCommand { get; }
    public ICommand ExportFixPlanMdCommand { get; }
    public ICommand ExportFixPlanHtmlCommand { get; }
    public ICommand CopyFixPlanCommand { get; }
    public ICommand OpenFixUrlInBrowserCommand { get; }

    // =========================================================================
    // Google Search Console
    // =========================================================================
    private int _gscQueriesPage = 1;
    /// <summary>
    /// Only a real change does anything. The change then rebuilds the visible page, which also
    /// clamps out-of-range values. For example, setting 7 with 25 queries ends on page 3.
    /// </summary>
    public int GscQueriesPage
    {
        get => _gscQueriesPage;
        set
        {
            if (_gscQueriesPage != value)
            {
                _gscQueriesPage = value;
                OnPropertyChanged(nameof(GscQueriesPage));
                UpdateGscQueriesPagedView();
            }
        }
    }

    private int _gscQueriesTotalPages = 1;
    /// <summary>
    /// The private setter raises the dependent notifications. UpdateGscQueriesPagedView instead
    /// writes the field directly and raises the same notifications itself.
    /// </summary>
    public int GscQueriesTotalPages
    {
        get => _gscQueriesTotalPages;
        private set
        {
            _gscQueriesTotalPages = value;
            OnPropertyChanged(nameof(GscQueriesTotalPages));
            OnPropertyChanged(nameof(GscQueriesPageInfo));
            OnPropertyChanged(nameof(CanGscQueriesPrevPage));
            OnPropertyChanged(nameof(CanGscQueriesNextPage));
        }
    }

    /// <summary>
    /// The total shown is the size of the full query list, not of the current page. Math.Max keeps
    /// the display at "of 1" or more even if the field is 0.
    /// </summary>
    public string GscQueriesPageInfo => $"Page {GscQueriesPage} of {Math.Max(1, GscQueriesTotalPages)} ({_allGscTopQueries.Count} total)";
    public bool CanGscQueriesPrevPage => GscQueriesPage > 1;
    public bool CanGscQueriesNextPage => GscQueriesPage < GscQueriesTotalPages;

    /// <summary>
    /// Rebuilds the visible page of top queries from the full list, 10 per page. The page count is
    /// ceil(total / 10) with a minimum of 1, so 0 queries gives 1 page and 23 gives 3. The current
    /// page is then clamped into 1 to that count. Fields are written directly so the GscQueriesPage
    /// setter does not call back into this method.
    /// </summary>
    public void UpdateGscQueriesPagedView()
    {
        int total = _allGscTopQueries.Count;
        _gscQueriesTotalPages = Math.Max(1, (int)Math.Ceiling(total / 10.0));
        if (_gscQueriesPage > _gscQueriesTotalPages) _gscQueriesPage = _gscQueriesTotalPages;
        if (_gscQueriesPage < 1) _gscQueriesPage = 1;

        // All five paging properties are notified at once because the count and the clamped page
        // may both have changed without going through their setters.
        OnPropertyChanged(nameof(GscQueriesPage));
        OnPropertyChanged(nameof(GscQueriesTotalPages));
        OnPropertyChanged(nameof(GscQueriesPageInfo));
        OnPropertyChanged(nameof(CanGscQueriesPrevPage));
        OnPropertyChanged(nameof(CanGscQueriesNextPage));

        // The bound collection is cleared and refilled rather than replaced, so views bound to
        // GscTopQueries keep their binding. Page 3 of 23 items uses Skip(20).Take(10) and shows 3
        // rows.
        GscTopQueries.Clear();
        var pageItems = _allGscTopQueries.Skip((_gscQueriesPage - 1) * 10).Take(10);
        foreach (var item in pageItems)
        {
            GscTopQueries.Add(item);
        }
    }

    private int _gscPagesPage = 1;
    /// <summary>
    /// Top-pages pager. It works exactly like the queries pager, reading _allGscTopPages and
    /// filling GscTopPages.
    /// </summary>
    public int GscPagesPage
    {
        get => _gscPagesPage;
        set
        {
            if (_gscPagesPage != value)
            {
                _gscPagesPage = value;
                OnPropertyChanged(nameof(GscPagesPage));
                UpdateGscPagesPagedView();
            }
        }
    }

    private int _gscPagesTotalPages = 1;
    public int GscPagesTotalPages
    {
        get => _gscPagesTotalPages;
        private set
        {
            _gscPagesTotalPages = value;
            OnPropertyChanged(nameof(GscPagesTotalPages));
            OnPropertyChanged(nameof(GscPagesPageInfo));
            OnPropertyChanged(nameof(CanGscPagesPrevPage));
            OnPropertyChanged(nameof(CanGscPagesNextPage));
        }
    }

    public string GscPagesPageInfo => $"Page {GscPagesPage} of {Math.Max(1, GscPagesTotalPages)} ({_allGscTopPages.Count} total)";
    public bool CanGscPagesPrevPage => GscPagesPage > 1;
    public bool CanGscPagesNextPage => GscPagesPage < GscPagesTotalPages;

    /// <summary>
    /// Same steps as UpdateGscQueriesPagedView: 10 rows per page, at least 1 page, the page clamped
    /// into range, every paging property notified, and the collection refilled in place.
    /// </summary>
    public void UpdateGscPagesPagedView()
    {
        int total = _allGscTopPages.Count;
        _gscPagesTotalPages = Math.Max(1, (int)Math.Ceiling(total / 10.0));
        if (_gscPagesPage > _gscPagesTotalPages) _gscPagesPage = _gscPagesTotalPages;
        if (_gscPagesPage < 1) _gscPagesPage = 1;

        OnPropertyChanged(nameof(GscPagesPage));
        OnPropertyChanged(nameof(GscPagesTotalPages));
        OnPropertyChanged(nameof(GscPagesPageInfo));
        OnPropertyChanged(nameof(CanGscPagesPrevPage));
        OnPropertyChanged(nameof(CanGscPagesNextPage));

        GscTopPages.Clear();
        var pageItems = _allGscTopPages.Skip((_gscPagesPage - 1) * 10).Take(10);
        foreach (var item in pageItems)
        {
            GscTopPages.Add(item);
        }
    }

    private GscSiteProperty? _selectedGscProperty;
    /// <summary>
    /// Choosing a property saves its SiteUrl to ApiSettings immediately, so the choice is kept
    /// across sessions. Setting null clears the selection here but leaves the saved site unchanged.
    /// </summary>
    public GscSiteProperty? SelectedGscProperty
    {
        get => _selectedGscProperty;
        set
        {
            _selectedGscProperty = value;
            OnPropertyChanged(nameof(SelectedGscProperty));
            if (value != null)
            {
                ApiSettings.Instance.GscSelectedSite = value.SiteUrl;
                ApiSettings.Instance.Save();
            }
        }
    }

    private GscOverviewSummary? _gscOverview;
    public GscOverviewSummary? GscOverview
    {
        get => _gscOverview;
        set { _gscOverview = value; OnPropertyChanged(nameof(GscOverview)); }
    }

    public bool IsGscConnected
    {
        get => _isGscConnected;
        // GscConnectedDisplay is built from this flag, so it is notified alongside it.
        set { _isGscConnected = value; OnPropertyChanged(nameof(IsGscConnected)); OnPropertyChanged(nameof(GscConnectedDisplay)); }
    }

    public string GscUserEmail
    {
        get => _gscUserEmail;
        // The email feeds both GscConnectedDisplay and GscAccountEmail, so both are notified when
        // it changes.
        set { _gscUserEmail = value; OnPropertyChanged(nameof(GscUserEmail)); OnPropertyChanged(nameof(GscConnectedDisplay)); OnPropertyChanged(nameof(GscAccountEmail)); }
    }

    /// <summary>
    /// There are three outcomes. Not connected gives "Not Connected". Connected with an empty email
    /// gives the generic connected text. Connected with an email gives "Connected: " followed by
    /// that address.
    /// </summary>
    public string GscConnectedDisplay => IsGscConnected ? (string.IsNullOrEmpty(GscUserEmail) ? "Connected to Google Search Console" : $"Connected: {GscUserEmail}") : "Not Connected";

    private string _gscStatusText = "Ready to connect Google Search Console";
    public string GscStatusText
    {
        get => _gscStatusText;
        set { _gscStatusText = value; OnPropertyChanged(nameof(GscStatusText)); }
    }

    private bool _isGscLoading;
    public bool IsGscLoading
    {
        get => _isGscLoading;
        set { _isGscLoading = value; OnPropertyChanged(nameof(IsGscLoading)); }
    }

    public string GscDateRange
    {
        get => _gscDateRange;
        set { _gscDateRange = value; OnPropertyChanged(nameof(GscDateRange)); }
    }

    private PointCollection? _gscClicksPoints;
    public PointCollection? GscClicksPoints
    {
        get => _gscClicksPoints;
        set { _gscClicksPoints = value; OnPropertyChanged(nameof(GscClicksPoints)); }
    }

    private PointCollection? _gscImpressionsPoints;
    public PointCollection? GscImpressionsPoints
    {
        get => _gscImpressionsPoints;
        set { _gscImpressionsPoints = value; OnPropertyChanged(nameof(GscImpressionsPoints)); }
    }

    private ObservableCollection<string> _gscChartDateLabels = new();
    public ObservableCollection<string> GscChartDateLabels
    {
        get => _gscChartDateLabels;
        set { _gscChartDateLabels = value; OnPropertyChanged(nameof(GscChartDateLabels)); }
    }

    private string _gscClicksMaxLabel = "0";
    public string GscClicksMaxLabel
    {
        get => _gscClicksMaxLabel;
        set { _gscClicksMaxLabel = value; OnPropertyChanged(nameof(GscClicksMaxLabel)); }
    }

    private string _gscImpressionsMaxLabel = "0";
    public string GscImpressionsMaxLabel
    {
        get => _gscImpressionsMaxLabel;
        set { _gscImpressionsMaxLabel = value; OnPropertyChanged(nameof(GscImpressionsMaxLabel)); }
    }

    private bool _hasGscChartData;
    public bool HasGscChartData
    {
        get => _hasGscChartData;
        set { _hasGscChartData = value; OnPropertyChanged(nameof(HasGscChartData)); }
    }

    /// <summary>
    /// These flags are computed from the current collection counts on each read, so they are true
    /// only while the lists hold at least one page.
    /// </summary>
    public bool HasGscIndexedPages => GscIndexedPages.Count > 0;
    public bool HasGscNotIndexedPages => GscNotIndexedPages.Count > 0;

    private IndexationSummary? _gscIndexSummary;
    public IndexationSummary? GscIndexSummary
    {
        get => _gscIndexSummary;
        set { _gscIndexSummary = value; OnPropertyChanged(nameof(GscIndexSummary)); }
    }

    // Custom OAuth Credentials for GSC & Bing
    public string CustomGscClientId
    {
        get => _customGscClientId;
        set { _customGscClientId = value; OnPropertyChanged(nameof(CustomGscClientId)); }
    }

    public string CustomGscClientSecret
    {
        get => _customGscClientSecret;
        set { _customGscClientSecret = value; OnPropertyChanged(nameof(CustomGscClientSecret)); }
    }

    private bool _isGscSettingsOpen;
    public bool IsGscSettingsOpen
    {
        get => _isGscSettingsOpen;
        set { _isGscSettingsOpen = value; OnPropertyChanged(nameof(IsGscSettingsOpen)); }
    }

    public string BingApiKeyInput
    {
        get => _bingApiKeyInput;
        set { _bingApiKeyInput = value; OnPropertyChanged(nameof(BingApiKeyInput)); }
    }

    private string _bingSiteInput = "";
    public string BingSiteInput
    {
        get => _bingSiteInput;
        set { _bingSiteInput = value; OnPropertyChanged(nameof(BingSiteInput)); }
    }

    private string _bingStatusText = "Ready to connect Bing Webmaster Tools";
    public string BingStatusText
    {
        get => _bingStatusText;
        set { _bingStatusText = value; OnPropertyChanged(nameof(BingStatusText)); }
    }

    private bool _isBingLoading;
    public bool IsBingLoading
    {
        get => _isBingLoading;
        set { _isBingLoading = value; OnPropertyChanged(nameof(IsBingLoading)); }
    }

    public ICommand GscLoginCommand { get; }
    public ICommand GscDisconnectCommand { get; }
    public ICommand GscFetchDataCommand { get; }
    public ICommand GscToggleSettingsCommand { get; }
    public ICommand GscSaveSettingsCommand { get; }
    public ICommand BingFetchDataCommand { get; }
    public ICommand BingSubmitUrlCommand { get; }

    public ICommand ExportGscCsvCommand { get; }
    public ICommand ExportGscExcelCommand { get; }
    public ICommand ExportGscPdfCommand { get; }
    public ICommand ExportGscHtmlCommand { get; }

    public ICommand ExportGscIndexCsvCommand { get; }
    public ICommand ExportGscIndexExcelCommand { get; }
    public ICommand ExportGscIndexPdfCommand { get; }
    public ICommand ExportGscIndexHtmlCommand { get; }
    public ICommand ExportGscIndexZipCommand { get; }

    public ICommand SaveBingApiKeyCommand { get; }

    public ICommand ImportGscCoverageCommand { get; }

    public ICommand InspectGscUrlCommand { get; }

    public ICommand GscQueriesPrevPageCommand { get; }
    public ICommand GscQueriesNextPageCommand { get; }
    public ICommand GscPagesPrevPageCommand { get; }
    public ICommand GscPagesNextPageCommand { get; }

    private string _gscInspectUrlInput = "";
    public string GscInspectUrlInput
    {
        get => _gscInspectUrlInput;
        set { _gscInspectUrlInput = value; OnPropertyChanged(nameof(GscInspectUrlInput)); }
    }

    private GscUrlInspectionResult? _gscInspectionResult;
    public GscUrlInspectionResult? GscInspectionResult
    {
        get => _gscInspectionResult;
        set { _gscInspectionResult = value; OnPropertyChanged(nameof(GscInspectionResult)); OnPropertyChanged(nameof(HasGscInspectionResult)); }
    }

    /// <summary>
    /// Reads the field, so it always agrees with GscInspectionResult. That setter notifies this
    /// flag together with the result.
    /// </summary>
    public bool HasGscInspectionResult => _gscInspectionResult != null;

    private bool _isGscInspecting;
    public bool IsGscInspecting
    {
        get => _isGscInspecting;
        set { _isGscInspecting = value; OnPropertyChanged(nameof(IsGscInspecting)); }
    }

    // =========================================================================
    // ADVANCED REPORTING ENGINE
    // =========================================================================
    public ICommand ExportExecutivePdfCommand { get; }
    public ICommand ExportExecutiveHtmlCommand { get; }
    public ICommand ExportDeveloperPdfCommand { get; }
    public ICommand ExportDeveloperMdCommand { get; }
    public ICommand ExportDeveloperHtmlCommand { get; }
    public ICommand ExportMachineJsonCommand { get; }
    public ICommand ExportCicdCsvCommand { get; }
    public ICommand RunFullReportingSuiteCommand { get; }
    public ICommand OpenReportsFolderCommand { get; }
    public ICommand BrowseReportsDirectoryCommand { get; }
    public ICommand OpenGeneratedReportCommand { get; }
    public ICommand RefreshReportingHubCommand { get; }

    private ExecutiveReportModel? _executiveReport;
    public ExecutiveReportModel? ExecutiveReport
    {
        get => _executiveReport;
        set { _executiveReport = value; OnPropertyChanged(nameof(ExecutiveReport)); }
    }

    private DeveloperReportModel? _developerReport;
    public DeveloperReportModel? DeveloperReport
    {
        get => _developerReport;
        set { _developerReport = value; OnPropertyChanged(nameof(DeveloperReport)); }
    }

    private MachineAuditReport? _machineReport;
    public MachineAuditReport? MachineReport
    {
        get => _machineReport;
        set { _machineReport = value; OnPropertyChanged(nameof(MachineReport)); }
    }

    private GeneratedReportRecord? _selectedGeneratedReport;
    public GeneratedReportRecord? SelectedGeneratedReport
    {
        get => _selectedGeneratedReport;
        set { _selectedGeneratedReport = value; OnPropertyChanged(nameof(SelectedGeneratedReport)); }
    }

    /// <summary>
    /// Every assignment writes the path to ApiSettings and saves it before notifying. Typing into a
    /// bound box therefore triggers a save on each change.
    /// </summary>
    public string ReportsDirectory
    {
        get => _reportsDirectory;
        set
        {
            _reportsDirectory = value;
            ApiSettings.Instance.ReportsExportDirectory = value;
            ApiSettings.Instance.Save();
            OnPropertyChanged(nameof(ReportsDirectory));
        }
    }

    /// <summary>
    /// There is no local field. Both get and set go through ApiSettings.Instance, and each
    /// assignment is saved immediately.
    /// </summary>
    public bool AutoExportOnAuditFinish
    {
        get => ApiSettings.Instance.AutoExportOnAuditFinish;
        set
        {
            ApiSettings.Instance.AutoExportOnAuditFinish = value;
            ApiSettings.Instance.Save();
            OnPropertyChanged(nameof(AutoExportOnAuditFinish));
        }
    }

    /// <summary>
    /// A threshold change is saved and then UpdateReportingHub runs, so the CI/CD gate badge is
    /// re-evaluated against the new score at once.
    /// </summary>
    public int CiCdScoreThreshold
    {
        get => ApiSettings.Instance.CiCdScoreThreshold;
        set
        {
            ApiSettings.Instance.CiCdScoreThreshold = value;
            ApiSettings.Instance.Save();
            OnPropertyChanged(nameof(CiCdScoreThreshold));
            UpdateReportingHub();
        }
    }

    /// <summary>
    /// Toggling the zero-critical rule also saves and re-runs UpdateReportingHub, so the gate
    /// reflects the rule immediately.
    /// </summary>
    public bool CiCdZeroCriticalRequired
    {
        get => ApiSettings.Instance.CiCdZeroCritical;
        set
        {
            ApiSettings.Instance.CiCdZeroCritical = value;
            ApiSettings.Instance.Save();
            OnPropertyChanged(nameof(CiCdZeroCriticalRequired));
            UpdateReportingHub();
        }
    }

    /// <summary>
    /// Starts as passed. The badge therefore reads PASS before any audit, even though
    /// CiCdGateStatusText says the status is unknown.
    /// </summary>
    private bool _ciCdGatePassed = true;
    public bool CiCdGatePassed
    {
        get => _ciCdGatePassed;
        set 
        { 
            // The badge text and both badge colour strings are computed from this flag, so all of
            // them are notified with it.
            _ciCdGatePassed = value; 
            OnPropertyChanged(nameof(CiCdGatePassed)); 
            OnPropertyChanged(nameof(CiCdGateBadgeText));
            OnPropertyChanged(nameof(CiCdGateBadgeForeground));
            OnPropertyChanged(nameof(CiCdGateBadgeBackground));
        }
    }

    /// <summary>
    /// The badge text and its two colour strings switch together on CiCdGatePassed, giving one look
    /// for pass and another for fail.
    /// </summary>
    public string CiCdGateBadgeText => CiCdGatePassed ? "✅ PASS" : "❌ FAIL";
    public string CiCdGateBadgeForeground => CiCdGatePassed ? "#15803D" : "#B91C1C";
    public string CiCdGateBadgeBackground => CiCdGatePassed ? "#DCFCE7" : "#FEE2E2";

    private string _ciCdGateStatusText = "No audit run yet. Gate status unknown.";
    public string CiCdGateStatusText
    {
        get => _ciCdGateStatusText;
        set { _ciCdGateStatusText = value; OnPropertyChanged(nameof(CiCdGateStatusText)); }
    }

    private bool _isGeneratingReports;
    public bool IsGeneratingReports
    {
        get => _isGeneratingReports;
        set { _isGeneratingReports = value; OnPropertyChanged(nameof(IsGeneratingReports)); }
    }

    private string _reportingStatusMessage = "Active audit sources metrics in standard formats.";
    public string ReportingStatusMessage
    {
        get => _reportingStatusMessage;
        set { _reportingStatusMessage = value; OnPropertyChanged(nameof(ReportingStatusMessage)); }
    }

    // =========================================================================
    // System Resource Sampling (resource warning during an audit)
    // =========================================================================
    /// <summary>
    /// Physical memory in use on the machine, in MB, read through WMI.
    /// </summary>
    private static long GetSystemMemoryMB()
    {
        using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem");
        // The WMI query is expected to return one operating-system row. First throws if it returns
        // none, and any WMI failure reaches the caller. Used memory is total minus free, converted
        // from KB to MB with integer division. For example, 16777216 KB total and 4194304 KB free
        // gives 12582912 KB, which is 12288 MB.
        var os = searcher.Get().Cast<ManagementObject>().First();
        // Both values are in KB.
        return (Convert.ToInt64(os["TotalVisibleMemorySize"]) - Convert.ToInt64(os["FreePhysicalMemory"])) / 1024;
    }

    /// <summary>
    /// Average load of the machine's processors in percent, read through WMI off the calling
    /// thread.
    /// </summary>
    private static Task<float> GetSystemCpuUsageAsync() => Task.Run(() =>
    {
        // Task.Run moves the blocking WMI query onto a thread-pool thread, so awaiting this from
        // the UI thread does not freeze the window.
        using var searcher = new ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
        // WMI returns one row per processor, and a missing LoadPercentage counts as 0. On a
        // two-socket machine reporting 30 and 50, the result is 40.
        var loads = searcher.Get().Cast<ManagementObject>().Select(p => Convert.ToSingle(p["LoadPercentage"] ?? 0)).ToList();
        // If no processor rows come back the method returns 0 instead of throwing, because Average
        // would fail on an empty list.
        return loads.Count > 0 ? loads.Average() : 0f;
    });
}
