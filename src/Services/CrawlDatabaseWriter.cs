/*
 * Persists crawled page results to SQLite away from the crawl path. Producers call EnqueueAsync to
 * push results into a bounded channel, and one background task started by the constructor reads
 * them in batches of up to 50, writing each batch in a single transaction over a connection it
 * owns for its whole life. Each page becomes one crawl_pages row plus rows in crawl_images,
 * crawl_internal_links and crawl_schemas, all tagged with the session id. Callers finish with
 * CompleteAndDrainAsync or DisposeAsync, which close the channel and wait until the loop has
 * processed every queued item.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SEOTool.Models;

namespace SEOTool.Services;

/// <summary>
/// Decoupling Database Write Queue worker layer guaranteeing non-blocking database persistence 
/// using System.Threading.Channels, batched inserts, and a single asynchronous writing worker.
/// </summary>
public sealed class CrawlDatabaseWriter : IAsyncDisposable
{
    /// <summary>
    /// Stamped on every row this writer inserts, in all four tables.
    /// </summary>
    private readonly int _sessionId;
    private readonly Channel<SiteAuditResult> _channel;
    private readonly Task _writerTask;
    /// <summary>
    /// Its token is linked into each enqueue and the loop's waits. The loop treats its cancellation
    /// as a stop signal and still drains the buffer in its finally block.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly string _connectionString;
    /// <summary>
    /// Only the writer task adds to it, via Interlocked, and only after a batch commits. It
    /// therefore counts pages actually persisted, not pages enqueued.
    /// </summary>
    private int _totalPersistedCount;

    public int SessionId => _sessionId;
    /// <summary>
    /// Counts items buffered but not yet read by the writer; pages already taken into a batch in
    /// progress are not included.
    /// </summary>
    public int PendingCount => _channel.Reader.Count;
    public int TotalPersistedCount => _totalPersistedCount;

    /// <summary>
    /// boundedCapacity caps how many results may wait in the channel at once; the default is 200.
    /// </summary>
    public CrawlDatabaseWriter(int sessionId, int boundedCapacity = 200)
    {
        _sessionId = sessionId;
        _connectionString = $"Data Source={DatabaseService.DatabasePath}";

        // Wait mode makes a full channel block WriteAsync instead of dropping items. SingleReader
        // matches the one writer loop, and SingleWriter is false because many crawl workers may
        // enqueue concurrently.
        var options = new BoundedChannelOptions(boundedCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = false,
            SingleReader = true
        };

        _channel = Channel.CreateBounded<SiteAuditResult>(options);
        // Started here so the loop is already waiting before the first enqueue. It runs until the
        // channel is completed and empty, or the token is cancelled.
        _writerTask = Task.Run(ProcessWriterLoopAsync);
    }

    /// <summary>
    /// Producer method with captured CancellationToken forwarding. Pages queued via WriteAsync 
    /// provide backpressure when channel is full to prevent heap exhaustion.
    /// </summary>
    public async ValueTask EnqueueAsync(SiteAuditResult result, CancellationToken ct = default)
    {
        // A null result is ignored and nothing is queued.
        if (result == null) return;
        // Linked so that either the caller's token or the writer's own token aborts a wait for
        // space; the linked source is disposed when the method returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        // Waits while the channel is full. It throws OperationCanceledException on cancellation,
        // and ChannelClosedException once the channel has been completed by CompleteAndDrainAsync
        // or DisposeAsync.
        await _channel.Writer.WriteAsync(result, linked.Token).ConfigureAwait(false);
    }

    private async Task ProcessWriterLoopAsync()
    {
        // A capacity of 64 holds the 50-item batch cap without resizing.
        var batch = new List<SiteAuditResult>(64);
        var reader = _channel.Reader;
        // Counts pages handed to PersistBatchDirect, including those of failed batches.
        int itemsSinceCheckpoint = 0;

        // Establish dedicated write-only connection for batched inserts
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        // Set PRAGMAs for maximum write throughput
        using (var pragmaCmd = conn.CreateCommand())
        {
            // In SQLite, synchronous=NORMAL reduces syncs to disk and a negative cache_size is in
            // KiB, giving roughly a 64 MB page cache. Temp storage is kept in memory. These
            // settings apply only to this connection.
            pragmaCmd.CommandText = "PRAGMA synchronous = NORMAL; PRAGMA cache_size = -64000; PRAGMA temp_store = MEMORY;";
            pragmaCmd.ExecuteNonQuery();
        }

        try
        {
            // WaitToReadAsync returns false once the channel is completed and every item has been
            // read, which is the normal way out of the loop.
            while (await reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
            {
                batch.Clear();
                // Takes at most 50 items per pass. For example, 130 queued items are written as
                // batches of 50, 50 and 30 over three iterations.
                while (batch.Count < 50 && reader.TryRead(out var item))
                {
                    batch.Add(item);
                }

                if (batch.Count > 0)
                {
                    try
                    {
                        // On failure PersistBatchDirect has already rolled back the whole batch.
                        // The exception is swallowed here, so those pages are dropped, the counter
                        // is not increased, and the loop goes on.
                        PersistBatchDirect(conn, batch);
                        Interlocked.Add(ref _totalPersistedCount, batch.Count);
                    }
                    catch (Exception) { }
                    // Added even when the batch failed.
                    itemsSinceCheckpoint += batch.Count;

                    // Passive WAL checkpoint every ~1000 rows to keep the sidecar file small
                    if (itemsSinceCheckpoint >= 1000)
                    {
                        // A passive checkpoint does not wait on other connections. Errors are
                        // ignored and the counter resets anyway; for example, 20 full batches of
                        // 50 reach 1000.
                        try
                        {
                            using var cp = conn.CreateCommand();
                            cp.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
                            cp.ExecuteNonQuery();
                        }
                        catch { }
                        itemsSinceCheckpoint = 0;
                    }
                }

                // The short pause lets producers refill the channel, so the next batch tends to be
                // fuller. Cancellation during this delay also exits through the
                // OperationCanceledException catch.
                await Task.Delay(10, _cts.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            // Drain remaining queue completely before closing connection
            batch.Clear();
            // After a normal exit the channel is already empty, so this reads nothing. After
            // cancellation or an error it writes whatever is still buffered in chunks of 50. For
            // example, 120 items left go out as 50 and 50 here, then 20 below.
            while (reader.TryRead(out var item))
            {
                batch.Add(item);
                if (batch.Count >= 50)
                {
                    try
                    {
                        PersistBatchDirect(conn, batch);
                        Interlocked.Add(ref _totalPersistedCount, batch.Count);
                    }
                    catch (Exception) { }
                    batch.Clear();
                }
            }
            // Writes the remainder of fewer than 50 items.
            if (batch.Count > 0)
            {
                try
                {
                    PersistBatchDirect(conn, batch);
                    Interlocked.Add(ref _totalPersistedCount, batch.Count);
                }
                catch (Exception) { }
            }

            // Final passive WAL checkpoint
            try
            {
                // Runs after the last writes, with errors ignored. The connection closes when the
                // method's using scope ends, after this block.
                using var cp = conn.CreateCommand();
                cp.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
                cp.ExecuteNonQuery();
            }
            catch { }
        }
    }

    /// <summary>
    /// Serialized single-writer SQLite transaction block mapping URL metrics, image metrics, edges, and schemas.
    /// </summary>
    private void PersistBatchDirect(SqliteConnection conn, List<SiteAuditResult> pages)
    {
        // A null or empty list returns without opening a transaction.
        if (pages == null || pages.Count == 0) return;

        // One transaction per batch means all pages and their child rows commit together, or none
        // do.
        using var transaction = conn.BeginTransaction();
        try
        {
            // All four commands and their parameters are built once per batch. The page loop only
            // reassigns parameter values and re-executes the commands.
            using var pCmd = conn.CreateCommand();
            pCmd.Transaction = transaction;
            pCmd.CommandText = @"
                        INSERT INTO crawl_pages (
                            session_id, url, status_code, health_score, page_seo_score, technical_score,
                            content_score, url_quality_score, severity, title, title_length,
                            meta_desc, meta_length, h1_count, h1_texts, inbound_internal_links,
                            internal_links, external_links, broken_internal_links, crawl_depth,
                            load_time, page_size_bytes, is_https, in_sitemap, is_orphan, sitemap_gap,
                            issues_text, full_data_json
                        ) VALUES (
                            @sessId, @url, @status, @score, @seo, @tech,
                            @content, @urlQual, @sev, @title, @titleLen,
                            @meta, @metaLen, @h1Count, @h1Texts, @inbound,
                            @intLinks, @extLinks, @broken, @depth,
                            @loadTime, @pageSize, @https, @sitemap, @orphan, @gap,
                            @issues, @fullJson
                        );
                    ";
            var pSessId = pCmd.Parameters.Add("@sessId", SqliteType.Integer);
            var pUrl = pCmd.Parameters.Add("@url", SqliteType.Text);
            var pStatus = pCmd.Parameters.Add("@status", SqliteType.Integer);
            var pScore = pCmd.Parameters.Add("@score", SqliteType.Integer);
            var pSeo = pCmd.Parameters.Add("@seo", SqliteType.Integer);
            var pTech = pCmd.Parameters.Add("@tech", SqliteType.Integer);
            var pContent = pCmd.Parameters.Add("@content", SqliteType.Integer);
            var pUrlQual = pCmd.Parameters.Add("@urlQual", SqliteType.Integer);
            var pSev = pCmd.Parameters.Add("@sev", SqliteType.Text);
            var pTitle = pCmd.Parameters.Add("@title", SqliteType.Text);
            var pTitleLen = pCmd.Parameters.Add("@titleLen", SqliteType.Integer);
            var pMeta = pCmd.Parameters.Add("@meta", SqliteType.Text);
            var pMetaLen = pCmd.Parameters.Add("@metaLen", SqliteType.Integer);
            var pH1Count = pCmd.Parameters.Add("@h1Count", SqliteType.Integer);
            var pH1T = pCmd.Parameters.Add("@h1Texts", SqliteType.Text);
            var pInbound = pCmd.Parameters.Add("@inbound", SqliteType.Integer);
            var pIntLinks = pCmd.Parameters.Add("@intLinks", SqliteType.Integer);
            var pExtLinks = pCmd.Parameters.Add("@extLinks", SqliteType.Integer);
            var pBroken = pCmd.Parameters.Add("@broken", SqliteType.Integer);
            var pDepth = pCmd.Parameters.Add("@depth", SqliteType.Integer);
            var pLoad = pCmd.Parameters.Add("@loadTime", SqliteType.Real);
            var pPageSize = pCmd.Parameters.Add("@pageSize", SqliteType.Integer);
            var pHttps = pCmd.Parameters.Add("@https", SqliteType.Integer);
            var pSitemap = pCmd.Parameters.Add("@sitemap", SqliteType.Integer);
            var pOrphan = pCmd.Parameters.Add("@orphan", SqliteType.Integer);
            var pGap = pCmd.Parameters.Add("@gap", SqliteType.Text);
            var pIssues = pCmd.Parameters.Add("@issues", SqliteType.Text);
            var pFullJson = pCmd.Parameters.Add("@fullJson", SqliteType.Text);

            using var iCmd = conn.CreateCommand();
            iCmd.Transaction = transaction;
            iCmd.CommandText = @"
                        INSERT INTO crawl_images (session_id, page_url, image_url, alt, width, height, format, file_size_bytes, loading)
                        VALUES (@sid, @purl, @iurl, @alt, @w, @h, @fmt, @sz, @ld);
                    ";
            var iSid = iCmd.Parameters.Add("@sid", SqliteType.Integer);
            var iPurl = iCmd.Parameters.Add("@purl", SqliteType.Text);
            var iUrl = iCmd.Parameters.Add("@iurl", SqliteType.Text);
            var iAlt = iCmd.Parameters.Add("@alt", SqliteType.Text);
            var iW = iCmd.Parameters.Add("@w", SqliteType.Integer);
            var iH = iCmd.Parameters.Add("@h", SqliteType.Integer);
            var iFmt = iCmd.Parameters.Add("@fmt", SqliteType.Text);
            var iSz = iCmd.Parameters.Add("@sz", SqliteType.Integer);
            var iLd = iCmd.Parameters.Add("@ld", SqliteType.Text);

            using var eCmd = conn.CreateCommand();
            eCmd.Transaction = transaction;
            // Every edge is stored with an empty anchor, as internal and follow, with status 200;
            // only the session, endpoints and click depth vary.
            eCmd.CommandText = @"
                        INSERT INTO crawl_internal_links (session_id, source_url, target_url, anchor_text, is_internal, is_follow, status_code, click_depth)
                        VALUES (@sid, @src, @tgt, '', 1, 1, 200, @cd);
                    ";
            var eSid = eCmd.Parameters.Add("@sid", SqliteType.Integer);
            var eSrc = eCmd.Parameters.Add("@src", SqliteType.Text);
            var eTgt = eCmd.Parameters.Add("@tgt", SqliteType.Text);
            var eCd = eCmd.Parameters.Add("@cd", SqliteType.Integer);

            using var sCmd = conn.CreateCommand();
            sCmd.Transaction = transaction;
            // Schema format is fixed to JSON-LD, and one row per page holds the page's SchemaTypes
            // text as stored.
            sCmd.CommandText = @"
                        INSERT INTO crawl_schemas (session_id, page_url, schema_format, schema_type, is_valid, raw_json, validation_errors)
                        VALUES (@sid, @purl, 'JSON-LD', @typ, @val, @raw, @err);
                    ";
            var sSid = sCmd.Parameters.Add("@sid", SqliteType.Integer);
            var sPurl = sCmd.Parameters.Add("@purl", SqliteType.Text);
            var sTyp = sCmd.Parameters.Add("@typ", SqliteType.Text);
            var sVal = sCmd.Parameters.Add("@val", SqliteType.Integer);
            var sRaw = sCmd.Parameters.Add("@raw", SqliteType.Text);
            var sErr = sCmd.Parameters.Add("@err", SqliteType.Text);

            foreach (var page in pages)
            {
                // Insert page
                pSessId.Value = _sessionId;
                // Null strings become "" (or a fixed default such as "OK" or "—"), so text columns
                // get values rather than NULL. Only crawl_depth can be written as NULL.
                pUrl.Value = page.Url ?? "";
                pStatus.Value = page.StatusCode;
                pScore.Value = page.HealthScore;
                pSeo.Value = page.PageSeoScore;
                pTech.Value = page.TechnicalScore;
                pContent.Value = page.ContentScore;
                pUrlQual.Value = page.UrlQualityScore;
                pSev.Value = page.Severity ?? "OK";
                pTitle.Value = page.Title ?? "";
                pTitleLen.Value = page.TitleLength;
                pMeta.Value = page.MetaDescription ?? "";
                pMetaLen.Value = page.MetaLength;
                pH1Count.Value = page.H1Count;
                pH1T.Value = page.H1Texts ?? "";
                pInbound.Value = page.InboundInternalLinks;
                pIntLinks.Value = page.InternalLinks;
                pExtLinks.Value = page.ExternalLinks;
                pBroken.Value = page.BrokenInternalLinks;
                // A null depth is passed as DBNull, which stores SQL NULL.
                pDepth.Value = page.CrawlDepth ?? (object)DBNull.Value;
                pLoad.Value = page.LoadTime;
                pPageSize.Value = page.PageSizeBytes;
                // Any value other than false stores 1; the same rule applies to in_sitemap and
                // is_orphan.
                pHttps.Value = page.IsHttps != false ? 1 : 0;
                pSitemap.Value = page.InSitemap != false ? 1 : 0;
                pOrphan.Value = page.IsOrphan != false ? 1 : 0;
                pGap.Value = page.SitemapGapStatus ?? "—";
                pIssues.Value = page.Issues ?? "";
                // The whole page object is serialized as well, so full_data_json repeats the
                // column values alongside every other serialized property.
                pFullJson.Value = JsonSerializer.Serialize(page);

                pCmd.ExecuteNonQuery();

                // Insert images
                if (page.ImageAssets != null && page.ImageAssets.Count > 0)
                {
                    // One row per image asset. Missing width, height and size become 0, a missing
                    // extension becomes "JPG", and loading is always "eager".
                    foreach (var img in page.ImageAssets)
                    {
                        iSid.Value = _sessionId;
                        iPurl.Value = page.Url ?? "";
                        iUrl.Value = img.Url ?? "";
                        iAlt.Value = img.Alt ?? "";
                        iW.Value = img.Width ?? 0;
                        iH.Value = img.Height ?? 0;
                        iFmt.Value = img.Extension ?? "JPG";
                        iSz.Value = img.FileSizeBytes ?? 0;
                        iLd.Value = "eager";
                        iCmd.ExecuteNonQuery();
                    }
                }

                // Insert links
                if (page.OutboundInternalLinkTargets != null && page.OutboundInternalLinkTargets.Count > 0)
                {
                    foreach (var tgt in page.OutboundInternalLinkTargets)
                    {
                        eSid.Value = _sessionId;
                        eSrc.Value = page.Url ?? "";
                        eTgt.Value = tgt ?? "";
                        // Click depth is one more than the source page's depth. For example, a
                        // page at depth 2 yields edges of depth 3, and a page with null depth
                        // yields 1.
                        eCd.Value = (page.CrawlDepth ?? 0) + 1;
                        eCmd.ExecuteNonQuery();
                    }
                }

                // Insert schemas
                if (page.HasSchema && !string.IsNullOrWhiteSpace(page.SchemaTypes))
                {
                    sSid.Value = _sessionId;
                    sPurl.Value = page.Url ?? "";
                    sTyp.Value = page.SchemaTypes ?? "Generic";
                    // Stores 1 unless HasSchemaValidationErrors is true.
                    sVal.Value = page.HasSchemaValidationErrors != true ? 1 : 0;
                    sRaw.Value = page.SchemaJson ?? "";
                    // Joins issues with a separator, so ["a","b"] becomes "a | b", and a null list
                    // becomes "".
                    sErr.Value = string.Join(" | ", page.SchemaValidationIssues ?? new List<string>());
                    sCmd.ExecuteNonQuery();
                }
            }

            // Commits once, after every page of the batch and all its child rows have been
            // inserted.
            transaction.Commit();
        }
        catch (Exception)
        {
            // Any failed insert undoes the earlier rows of the same batch. The exception is
            // rethrown so the writer loop decides what to do.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Completes channel and drains buffered items to disk before returning.
    /// </summary>
    public async Task CompleteAndDrainAsync()
    {
        // TryComplete returns false instead of throwing when the channel is already completed, so
        // calling both this method and DisposeAsync is allowed.
        _channel.Writer.TryComplete();
        // Awaits the whole loop, including the finally drain and the final checkpoint, and
        // rethrows if the task faulted.
        await _writerTask.ConfigureAwait(false);
    }

    /// <summary>
    /// Graceful asynchronous shutdown of the database writer task loop.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // Same shutdown as CompleteAndDrainAsync, except that exceptions from the writer task
            // are discarded.
            _channel.Writer.TryComplete();
            await _writerTask.ConfigureAwait(false);
        }
        catch { }
        finally
        {
            // Disposed only after the loop has ended, because the loop uses this source's token
            // until then.
            _cts.Dispose();
        }
    }
}
