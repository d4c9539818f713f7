/*
 * Pulls Bing Webmaster search query statistics into the BingQueries collection and submits single
 * URLs to Bing for indexing, reporting every outcome through BingStatusText. The fetch saves the
 * entered API key into the shared ApiSettings instance before any network call. It can also write
 * a discovered site back into BingSiteInput, which the submit method requires.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Point = System.Windows.Point;
using SEOTool.Models;
using SEOTool.Services;

namespace SEOTool.ViewModels
{
    public partial class MainViewModel
    {
        private async Task RunBingFetchDataAsync()
        {
            // The key is checked before IsBingLoading is set, so this early return leaves the
            // loading flag untouched.
            if (string.IsNullOrWhiteSpace(BingApiKeyInput))
            {
                BingStatusText = "Please enter your Bing Webmaster API Key.";
                return;
            }

            IsBingLoading = true;
            BingStatusText = "Querying Bing Webmaster Tools API...";
            try
            {
                var settings = ApiSettings.Instance;
                // The trimmed key is persisted before the query runs, so it stays saved even when
                // the fetch fails.
                settings.BingApiKey = BingApiKeyInput.Trim();
                settings.Save();

                string site = string.IsNullOrWhiteSpace(BingSiteInput)
                    ? SelectedGscProperty?.SiteUrl.Replace("sc-domain:", "https://") ?? AuditInput ?? ""
                    : BingSiteInput.Trim();

                if (string.IsNullOrWhiteSpace(site))
                {
                    var sites = await BingWebmasterService.GetUserSitesAsync(settings.BingApiKey);
                    if (sites.Count > 0)
                    {
                        // When no input supplies a site, the first site the account returns is
                        // used and shown back in the input box.
                        site = sites[0];
                        BingSiteInput = site;
                    }
                }

                if (string.IsNullOrWhiteSpace(site))
                {
                    // This return runs inside the try, so the finally block still clears
                    // IsBingLoading.
                    BingStatusText = "Please specify the site URL to query on Bing.";
                    return;
                }

                var queries = await BingWebmasterService.GetQueryStatsAsync(site, settings.BingApiKey);
                // New results replace any earlier list rather than being appended to it.
                BingQueries.Clear();
                foreach (var q in queries)
                {
                    BingQueries.Add(new BingQueryItem
                    {
                        Query = q.Query,
                        Clicks = q.Clicks,
                        Impressions = q.Impressions,
                        AvgPosition = q.AvgPosition,
                        Date = q.Date
                    });
                }
                BingStatusText = $"Retrieved {BingQueries.Count} query statistics from Bing for {site}.";
            }
            catch (Exception ex)
            {
                BingStatusText = "Bing query error: " + ex.Message;
            }
            finally
            {
                IsBingLoading = false;
            }
        }

        private async Task RunBingSubmitUrlAsync()
        {
            if (string.IsNullOrWhiteSpace(BingApiKeyInput) || string.IsNullOrWhiteSpace(BingSiteInput))
            {
                BingStatusText = "Enter Bing API Key and site URL to submit URLs.";
                return;
            }

            // Unlike the fetch, submission needs the site typed in, and the URL is the selected
            // audit row or else AuditInput. There is no try block here, so an exception from the
            // service call reaches the awaiting caller.
            string submitUrl = SelectedAuditResult?.Url ?? AuditInput ?? "";
            if (string.IsNullOrWhiteSpace(submitUrl))
            {
                BingStatusText = "No URL selected to submit to Bing.";
                return;
            }

            BingStatusText = $"Submitting {submitUrl} to Bing Webmaster Tools...";
            bool success = await BingWebmasterService.SubmitUrlAsync(BingSiteInput, submitUrl, BingApiKeyInput);
            BingStatusText = success
                ? $"✅ Successfully submitted {submitUrl} to Bing indexer!"
                : "❌ Bing URL submission failed. Check API key permissions.";
        }
    }
}
