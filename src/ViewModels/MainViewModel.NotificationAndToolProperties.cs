/*
 * Provides the view model's change notification and the read-only summary text for site health,
 * indexability and Search Console totals. It also holds bindable state for a robots.txt tester, a
 * schema list and internal link depth. Setters write their backing field and then raise
 * PropertyChanged with the caller's name. The computed text properties have no setters, so a
 * binding refreshes them only when PropertyChanged is raised for their names.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument; a null name tells WPF bindings that every property changed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public ICommand OpenFixCenterCommand { get; private set; }

        public string OverallHealthText
        {
            get
            {
                // The dashboard summary is used only when it holds pages; otherwise the audit
                // summary is used, and if that is null or empty the text prompts for an audit.
                var summary = DashboardSummary != null && DashboardSummary.TotalPages > 0
                    ? DashboardSummary
                    : AuditSummary;

                if (summary == null || summary.TotalPages == 0) return "Audit Required";
                // Thresholds: 80 and above is healthy, 60 up to 80 is fair, and below 60 is
                // critical; a score of 75 reads "Fair".
                if (summary.OverallScore >= 80) return "Healthy — Technical Foundation Solid";
                if (summary.OverallScore >= 60) return "Fair — Technical Optimization Recommended";
                return "Critical Attention Needed";
            }
        }

        public string IndexablePagesRatioText
        {
            get
            {
                var summary = DashboardSummary != null && DashboardSummary.TotalPages > 0
                    ? DashboardSummary
                    : AuditSummary;

                if (summary == null || summary.TotalPages == 0) return "0 Indexable";
                // The indexable count always comes from AuditResults, even when the total comes
                // from the dashboard summary. If no result is flagged indexable but the summary
                // counts OK pages, those stand in: 0 flagged, 12 OK and 20 pages gives "12 of 20
                // Indexable".
                int indexable = AuditResults.Count(p => p.IsIndexable);
                if (indexable == 0 && summary.OkCount > 0)
                {
                    indexable = summary.OkCount;
                }
                return $"{indexable} of {summary.TotalPages} Indexable";
            }
        }

        public string GscTotalClicksDisplay
        {
            get
            {
                if (GscOverview == null || GscOverview.TotalClicks <= 0) return "0";
                // N0 groups thousands with no decimals in the current culture, for example 12345
                // as "12,345" in English.
                return GscOverview.TotalClicks.ToString("N0");
            }
        }

        public string GscTotalImpressionsDisplay
        {
            get
            {
                // Zero or negative impressions show a connect prompt, whereas zero clicks simply
                // show "0".
                if (GscOverview == null || GscOverview.TotalImpressions <= 0) return "Connect GSC to sync";
                return GscOverview.TotalImpressions.ToString("N0");
            }
        }

        private string _robotsTestUserAgent = "Googlebot";
        public string RobotsTestUserAgent
        {
            get => _robotsTestUserAgent;
            // These setters raise PropertyChanged even when the value is unchanged.
            set { _robotsTestUserAgent = value; OnPropertyChanged(); }
        }

        private string _robotsTestUrl = "";
        public string RobotsTestUrl
        {
            get => _robotsTestUrl;
            set { _robotsTestUrl = value; OnPropertyChanged(); }
        }

        private bool _hasRobotsTestResult = false;
        public bool HasRobotsTestResult
        {
            get => _hasRobotsTestResult;
            set { _hasRobotsTestResult = value; OnPropertyChanged(); }
        }

        private string _robotsTestVerdictText = "";
        public string RobotsTestVerdictText
        {
            get => _robotsTestVerdictText;
            set { _robotsTestVerdictText = value; OnPropertyChanged(); }
        }

        public Brush RobotsTestVerdictBrush
        {
            get => _robotsTestVerdictBrush;
            set { _robotsTestVerdictBrush = value; OnPropertyChanged(); }
        }

        private string _robotsTestMatchedRule = "";
        public string RobotsTestMatchedRule
        {
            get => _robotsTestMatchedRule;
            set { _robotsTestMatchedRule = value; OnPropertyChanged(); }
        }

        private string _robotsTestReason = "";
        public string RobotsTestReason
        {
            get => _robotsTestReason;
            set { _robotsTestReason = value; OnPropertyChanged(); }
        }

        private string _rawRobotsContent = "";
        public string RawRobotsContent
        {
            get => _rawRobotsContent;
            set { _rawRobotsContent = value; OnPropertyChanged(); }
        }

        private int _parsedRobotsRulesCount = 0;
        public int ParsedRobotsRulesCount
        {
            get => _parsedRobotsRulesCount;
            set { _parsedRobotsRulesCount = value; OnPropertyChanged(); }
        }

        public ICommand FetchRobotsCommand { get; private set; }
        public ICommand RunRobotsTestCommand { get; private set; }

        private SchemaItem _selectedSchemaItem;
        public SchemaItem SelectedSchemaItem
        {
            get => _selectedSchemaItem;
            set { _selectedSchemaItem = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Both counts rescan DetectedSchemas on every read and are not raised as changed by this
        /// code.
        /// </summary>
        public int ValidSchemasCount => DetectedSchemas.Count(s => s.IsValid);
        public int InvalidSchemasCount => DetectedSchemas.Count(s => !s.IsValid);

        public ICommand LoadSchemasCommand { get; private set; }

        public string AvgClickDepthDisplay
        {
            get => _avgClickDepthDisplay;
            set { _avgClickDepthDisplay = value; OnPropertyChanged(); }
        }

        public ICommand LoadInternalLinksCommand { get; private set; }
    }
}
