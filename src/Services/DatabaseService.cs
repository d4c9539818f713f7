/*
 * Keeps the data of a site-auditing tool in one SQLite file under the user's application-data
 * folder. It holds projects, crawl sessions with their pages, links, images and schemas, and audit
 * issues that can be worked as tasks, plus caches for gsc rows, Bing data, robots.txt text and
 * tracked keywords. Every public async method awaits InitializeAsync before it touches the
 * database; that call creates the folder, tables and indexes once per process. Each method then
 * runs its SQL on a thread-pool thread over its own connection, opened and disposed within the
 * call. A crawl is stored either in one call to SaveCrawlSessionAsync, or in steps:
 * CreateCrawlSessionAsync, then UpdateCrawlSessionSummaryAsync, with
 * UpdateCrawlPagesPostAnalysisAsync revising page rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using SEOTool.Models;
using System.Text.Json;

namespace SEOTool.Services
{
    /// <summary>
    /// Static, so every caller shares the one database path and the one initialization flag below;
    /// there are no instances and no open connection is kept between calls.
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// Folder for the database file, inside the current user's application-data folder.
        /// InitializeAsync creates it when it is missing, because SQLite creates a missing file but
        /// not a missing folder.
        /// </summary>
        private static readonly string _dbDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SEOTool");
        private static readonly string _dbPath = Path.Combine(_dbDirectory, "seotool_master.db");
        /// <summary>
        /// Connection string built once from the path; every method opens a new SqliteConnection
        /// from it, so no connection is shared across threads.
        /// </summary>
        private static readonly string _connectionString = $"Data Source={_dbPath}";

        /// <summary>
        /// Set to true only as the last step of a successful InitializeAsync. If anything before
        /// that throws, the flag stays false and the next call tries the whole setup again.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Serializes the setup, so two first callers racing on different threads never run the
        /// schema script at the same time.
        /// </summary>
        private static readonly object _initLock = new();

        /// <summary>
        /// Full path of the database file, for callers that need to show it or locate the file.
        /// </summary>
        public static string DatabasePath => _dbPath;

        /// <summary>
        /// Creates the folder, the tables, the indexes and the added columns, and repairs session
        /// totals, all on a thread-pool thread. Every other method awaits this first, so none of
        /// them needs to check the schema. After the first success it returns at once.
        /// </summary>
        public static async Task InitializeAsync()
        {
            // Fast path without the lock: after setup has succeeded, callers skip Task.Run
            // entirely.
            if (_initialized) return;

            await Task.Run(() =>
            {
                lock (_initLock)
                {
                    // Second check under the lock. A caller that waited while another thread
                    // finished the setup returns here instead of running it a second time.
                    if (_initialized) return;

                    if (!Directory.Exists(_dbDirectory))
                        Directory.CreateDirectory(_dbDirectory);

                    using var conn = new SqliteConnection(_connectionString);
                    conn.Open();

                    // WAL journal mode is recorded in the database file itself, and it lets
                    // readers carry on while a writer commits. SQLite reads a negative cache_size
                    // as kibibytes rather than pages, so -64000 asks for about 64 MB of page
                    // cache. temp_store = MEMORY keeps temporary tables and indexes out of files.
                    using (var pragmaCmd = conn.CreateCommand())
                    {
                        pragmaCmd.CommandText = @"
                            PRAGMA journal_mode = WAL;
                            PRAGMA synchronous = NORMAL;
                            PRAGMA cache_size = -64000;
                            PRAGMA temp_store = MEMORY;
                            PRAGMA mmap_size = 268435456;
                        ";
                        pragmaCmd.ExecuteNonQuery();
                    }

                    using var cmd = conn.CreateCommand();
                    // IF NOT EXISTS makes the whole script a no-op for tables and indexes that are
                    // already there. It never changes an existing table, which is why columns
                    // added later go through EnsureColumnExists. Child tables name their session
                    // or project in a FOREIGN KEY clause, but DeleteProjectAsync still removes the
                    // child rows itself before it removes their session.
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS projects (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT NOT NULL,
                            domain TEXT NOT NULL,
                            base_url TEXT NOT NULL,
                            created_at TEXT NOT NULL,
                            last_audit_at TEXT,
                            last_health_score INTEGER DEFAULT 100,
                            last_page_count INTEGER DEFAULT 0,
                            crawl_count INTEGER DEFAULT 0,
                            settings_json TEXT DEFAULT '{}'
                        );

                        CREATE TABLE IF NOT EXISTS crawl_sessions (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            project_id INTEGER NOT NULL,
                            base_url TEXT NOT NULL,
                            crawled_at TEXT NOT NULL,
                            total_pages INTEGER NOT NULL,
                            health_score INTEGER NOT NULL,
                            page_seo_score INTEGER NOT NULL,
                            technical_score INTEGER NOT NULL,
                            crawl_health_score INTEGER NOT NULL,
                            site_security_score INTEGER NOT NULL,
                            content_score INTEGER NOT NULL,
                            url_quality_score INTEGER NOT NULL,
                            critical_count INTEGER DEFAULT 0,
                            warning_count INTEGER DEFAULT 0,
                            notice_count INTEGER DEFAULT 0,
                            ok_count INTEGER DEFAULT 0,
                            duration_seconds REAL DEFAULT 0,
                            notes TEXT DEFAULT '',
                            summary_json TEXT DEFAULT '{}',
                            FOREIGN KEY(project_id) REFERENCES projects(id)
                        );

                        CREATE TABLE IF NOT EXISTS crawl_pages (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            session_id INTEGER NOT NULL,
                            url TEXT NOT NULL,
                            status_code INTEGER NOT NULL,
                            health_score INTEGER NOT NULL,
                            page_seo_score INTEGER NOT NULL,
                            technical_score INTEGER NOT NULL,
                            content_score INTEGER NOT NULL,
                            url_quality_score INTEGER NOT NULL,
                            severity TEXT DEFAULT 'OK',
                            title TEXT DEFAULT '',
                            title_length INTEGER DEFAULT 0,
                            meta_desc TEXT DEFAULT '',
                            meta_length INTEGER DEFAULT 0,
                            h1_count INTEGER DEFAULT 0,
                            h1_texts TEXT DEFAULT '',
                            inbound_internal_links INTEGER DEFAULT 0,
                            internal_links INTEGER DEFAULT 0,
                            external_links INTEGER DEFAULT 0,
                            broken_internal_links INTEGER DEFAULT 0,
                            crawl_depth INTEGER,
                            load_time REAL DEFAULT 0,
                            page_size_bytes INTEGER DEFAULT 0,
                            is_https INTEGER DEFAULT 1,
                            in_sitemap INTEGER DEFAULT 1,
                            is_orphan INTEGER DEFAULT 0,
                            sitemap_gap TEXT DEFAULT '—',
                            issues_text TEXT DEFAULT '',
                            full_data_json TEXT DEFAULT '{}',
                            FOREIGN KEY(session_id) REFERENCES crawl_sessions(id)
                        );

                        CREATE TABLE IF NOT EXISTS audit_issues (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            session_id INTEGER NOT NULL,
                            issue_code TEXT DEFAULT '',
                            issue_name TEXT NOT NULL,
                            category TEXT NOT NULL,
                            severity TEXT NOT NULL,
                            impact INTEGER DEFAULT 50,
                            priority INTEGER DEFAULT 50,
                            affected_count INTEGER DEFAULT 0,
                            coverage_percent REAL DEFAULT 0,
                            affected_urls_json TEXT DEFAULT '[]',
                            recommendation TEXT DEFAULT '',
                            evidence_snippet TEXT DEFAULT '',
                            status TEXT DEFAULT 'New',
                            assigned_to TEXT DEFAULT 'Unassigned',
                            implementation_area TEXT DEFAULT 'Frontend',
                            why_it_matters TEXT DEFAULT '',
                            verification_rule TEXT DEFAULT '',
                            notes TEXT DEFAULT '',
                            verification_evidence TEXT DEFAULT '',
                            updated_at TEXT DEFAULT '',
                            FOREIGN KEY(session_id) REFERENCES crawl_sessions(id)
                        );

                        CREATE TABLE IF NOT EXISTS gsc_cached_queries (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            site_url TEXT NOT NULL,
                            date_range TEXT NOT NULL,
                            query TEXT DEFAULT '',
                            page_url TEXT DEFAULT '',
                            clicks INTEGER DEFAULT 0,
                            impressions INTEGER DEFAULT 0,
                            ctr REAL DEFAULT 0,
                            position REAL DEFAULT 0,
                            cached_at TEXT NOT NULL
                        );

                        CREATE TABLE IF NOT EXISTS gsc_cached_daily (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            site_url TEXT NOT NULL,
                            date_range TEXT NOT NULL,
                            metric_date TEXT NOT NULL,
                            clicks INTEGER DEFAULT 0,
                            impressions INTEGER DEFAULT 0,
                            ctr REAL DEFAULT 0,
                            position REAL DEFAULT 0,
                            cached_at TEXT NOT NULL
                        );

                        CREATE TABLE IF NOT EXISTS crawl_internal_links (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            session_id INTEGER NOT NULL,
                            source_url TEXT NOT NULL,
                            target_url TEXT NOT NULL,
                            anchor_text TEXT DEFAULT '',
                            is_internal INTEGER DEFAULT 1,
                            is_follow INTEGER DEFAULT 1,
                            is_nofollow INTEGER DEFAULT 0,
                            is_sponsored INTEGER DEFAULT 0,
                            is_ugc INTEGER DEFAULT 0,
                            is_broken INTEGER DEFAULT 0,
                            status_code INTEGER DEFAULT 200,
                            click_depth INTEGER DEFAULT 1,
                            FOREIGN KEY(session_id) REFERENCES crawl_sessions(id)
                        );

                        CREATE TABLE IF NOT EXISTS crawl_images (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            session_id INTEGER NOT NULL,
                            page_url TEXT NOT NULL,
                            image_url TEXT NOT NULL,
                            alt TEXT DEFAULT '',
                            width INTEGER DEFAULT 0,
                            height INTEGER DEFAULT 0,
                            format TEXT DEFAULT 'JPG',
                            file_size_bytes INTEGER DEFAULT 0,
                            loading TEXT DEFAULT 'eager',
                            FOREIGN KEY(session_id) REFERENCES crawl_sessions(id)
                        );

                        CREATE TABLE IF NOT EXISTS crawl_schemas (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            session_id INTEGER NOT NULL,
                            page_url TEXT NOT NULL,
                            schema_format TEXT DEFAULT 'JSON-LD',
                            schema_type TEXT NOT NULL,
                            is_valid INTEGER DEFAULT 1,
                            raw_json TEXT DEFAULT '',
                            validation_errors TEXT DEFAULT '',
                            FOREIGN KEY(session_id) REFERENCES crawl_sessions(id)
                        );

                        CREATE TABLE IF NOT EXISTS robots_cache (
                            host TEXT PRIMARY KEY,
                            content TEXT NOT NULL,
                            fetched_at TEXT NOT NULL
                        );

                        CREATE TABLE IF NOT EXISTS rank_tracked_keywords (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            project_id INTEGER NOT NULL,
                            keyword TEXT NOT NULL,
                            search_engine TEXT DEFAULT 'Google',
                            country TEXT DEFAULT 'US',
                            target_domain TEXT NOT NULL,
                            target_url TEXT DEFAULT '',
                            current_position INTEGER DEFAULT 0,
                            previous_position INTEGER DEFAULT 0,
                            checked_at TEXT NOT NULL,
                            serp_source TEXT DEFAULT 'Manual / GSC',
                            FOREIGN KEY(project_id) REFERENCES projects(id)
                        );

                        CREATE TABLE IF NOT EXISTS bing_cache (
                            site_url TEXT NOT NULL,
                            data_type TEXT NOT NULL,
                            json_data TEXT NOT NULL,
                            cached_at TEXT NOT NULL,
                            PRIMARY KEY(site_url, data_type)
                        );

                        CREATE TABLE IF NOT EXISTS bing_backlinks (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            site_url TEXT NOT NULL,
                            source_url TEXT NOT NULL,
                            target_url TEXT NOT NULL,
                            anchor TEXT DEFAULT '',
                            is_follow INTEGER DEFAULT 1,
                            first_seen TEXT NOT NULL
                        );

                        CREATE TABLE IF NOT EXISTS background_jobs (
                            job_id TEXT PRIMARY KEY,
                            project_id INTEGER DEFAULT 0,
                            job_type TEXT NOT NULL,
                            title TEXT NOT NULL,
                            state TEXT DEFAULT 'Queued',
                            progress_percent REAL DEFAULT 0,
                            message TEXT DEFAULT '',
                            started_at TEXT NOT NULL,
                            finished_at TEXT,
                            error_details TEXT DEFAULT ''
                        );

                        CREATE INDEX IF NOT EXISTS idx_sessions_project ON crawl_sessions(project_id);
                        CREATE INDEX IF NOT EXISTS idx_pages_session ON crawl_pages(session_id);
                        CREATE INDEX IF NOT EXISTS idx_issues_session ON audit_issues(session_id);
                        CREATE INDEX IF NOT EXISTS idx_gsc_site ON gsc_cached_queries(site_url);
                        CREATE INDEX IF NOT EXISTS idx_internal_links_session ON crawl_internal_links(session_id);
                        CREATE INDEX IF NOT EXISTS idx_images_session ON crawl_images(session_id);
                        CREATE INDEX IF NOT EXISTS idx_schemas_session ON crawl_schemas(session_id);
                        CREATE INDEX IF NOT EXISTS idx_rank_project ON rank_tracked_keywords(project_id);
                        CREATE INDEX IF NOT EXISTS idx_bing_site ON bing_backlinks(site_url);
                    ";
                    cmd.ExecuteNonQuery();

                    // The verification columns of projects exist only through these calls, since
                    // the CREATE TABLE above does not list them. UpdateProjectVerificationAsync
                    // writes them.
                    EnsureColumnExists(conn, "projects", "is_verified", "INTEGER DEFAULT 0");
                    EnsureColumnExists(conn, "projects", "verification_token", "TEXT DEFAULT ''");
                    EnsureColumnExists(conn, "projects", "verification_method", "TEXT DEFAULT 'MetaTag'");
                    
                    // These columns are already in the CREATE TABLE for audit_issues. The calls
                    // bring a table created without them up to the same shape, and on a table that
                    // has them each call changes nothing.
                    EnsureColumnExists(conn, "audit_issues", "priority", "INTEGER DEFAULT 50");
                    EnsureColumnExists(conn, "audit_issues", "status", "TEXT DEFAULT 'New'");
                    EnsureColumnExists(conn, "audit_issues", "assigned_to", "TEXT DEFAULT 'Unassigned'");
                    EnsureColumnExists(conn, "audit_issues", "implementation_area", "TEXT DEFAULT 'Frontend'");
                    EnsureColumnExists(conn, "audit_issues", "why_it_matters", "TEXT DEFAULT ''");
                    EnsureColumnExists(conn, "audit_issues", "verification_rule", "TEXT DEFAULT ''");
                    EnsureColumnExists(conn, "audit_issues", "notes", "TEXT DEFAULT ''");
                    EnsureColumnExists(conn, "audit_issues", "verification_evidence", "TEXT DEFAULT ''");
                    EnsureColumnExists(conn, "audit_issues", "updated_at", "TEXT DEFAULT ''");

                    // Repair step: a session row still reading total_pages = 0 while page rows
                    // exist for it, as the placeholder from CreateCrawlSessionAsync does when no
                    // summary was ever written, gets its totals rebuilt from its pages. Any error
                    // here is swallowed, so setup still completes and _initialized is set.
                    try
                    {
                        using var healCmd = conn.CreateCommand();
                        // Counts come from the page rows' severity text, and each score is the
                        // rounded average of the page scores that are 0 or above. Example: pages
                        // scored 80 and 91 average 85.5, and ROUND gives 86. When no page has a
                        // score of 0 or above, COALESCE stores 100. crawl_health_score and
                        // site_security_score are left as they are.
                        healCmd.CommandText = @"
                            UPDATE crawl_sessions
                            SET total_pages = (SELECT COUNT(*) FROM crawl_pages WHERE session_id = crawl_sessions.id),
                                critical_count = (SELECT COUNT(*) FROM crawl_pages WHERE session_id = crawl_sessions.id AND severity = 'Critical'),
                                warning_count = (SELECT COUNT(*) FROM crawl_pages WHERE session_id = crawl_sessions.id AND severity = 'Warning'),
                                notice_count = (SELECT COUNT(*) FROM crawl_pages WHERE session_id = crawl_sessions.id AND severity = 'Notice'),
                                ok_count = (SELECT COUNT(*) FROM crawl_pages WHERE session_id = crawl_sessions.id AND severity = 'OK'),
                                health_score = COALESCE((SELECT CAST(ROUND(AVG(health_score)) AS INTEGER) FROM crawl_pages WHERE session_id = crawl_sessions.id AND health_score >= 0), 100),
                                technical_score = COALESCE((SELECT CAST(ROUND(AVG(technical_score)) AS INTEGER) FROM crawl_pages WHERE session_id = crawl_sessions.id AND technical_score >= 0), 100),
                                page_seo_score = COALESCE((SELECT CAST(ROUND(AVG(page_seo_score)) AS INTEGER) FROM crawl_pages WHERE session_id = crawl_sessions.id AND page_seo_score >= 0), 100),
                                content_score = COALESCE((SELECT CAST(ROUND(AVG(content_score)) AS INTEGER) FROM crawl_pages WHERE session_id = crawl_sessions.id AND content_score >= 0), 100),
                                url_quality_score = COALESCE((SELECT CAST(ROUND(AVG(url_quality_score)) AS INTEGER) FROM crawl_pages WHERE session_id = crawl_sessions.id AND url_quality_score >= 0), 100)
                            WHERE total_pages = 0 
                              AND (SELECT COUNT(*) FROM crawl_pages WHERE session_id = crawl_sessions.id) > 0;
                        ";
                        healCmd.ExecuteNonQuery();
                    }
                    catch { }

                    // Set only after every step above has run, so a half-finished setup is never
                    // recorded as done.
                    _initialized = true;
                }
            });
        }

        /// <summary>
        /// Adds one column with ALTER TABLE. A column that already exists makes SQLite raise a
        /// SqliteException, which is swallowed, so the call can run on every start. Table and
        /// column names cannot be bound as parameters, so they go into the SQL text; every call
        /// here passes fixed literals.
        /// </summary>
        private static void EnsureColumnExists(SqliteConnection conn, string table, string column, string definition)
        {
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition};";
                cmd.ExecuteNonQuery();
            }
            catch (SqliteException)
            {
            }
        }

        public static async Task<ProjectRecord> GetOrCreateProjectAsync(string baseUrl)
        {
            await InitializeAsync();
            
            string cleanDomain = "";
            try
            {
                var uri = new Uri(baseUrl);
                cleanDomain = uri.Host.ToLowerInvariant();
            }
            catch
            {
                cleanDomain = baseUrl.Trim().ToLowerInvariant();
            }

            // Lookup and insert run on one connection but without a transaction, so two callers
            // racing for a new domain can both miss the lookup and each insert a row.
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                // 1. Try to find existing by exact host/domain
                using (var findCmd = conn.CreateCommand())
                {
                    // LIMIT 1 with no ORDER BY: when several rows share the domain, SQLite decides
                    // which one comes back.
                    findCmd.CommandText = "SELECT id, name, domain, base_url, created_at, last_audit_at, last_health_score, last_page_count, crawl_count, settings_json FROM projects WHERE domain = @domain LIMIT 1";
                    findCmd.Parameters.AddWithValue("@domain", cleanDomain);
                    using var reader = findCmd.ExecuteReader();
                    if (reader.Read())
                    {
                        return new ProjectRecord
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.GetString(1),
                            Domain = reader.GetString(2),
                            BaseUrl = reader.GetString(3),
                            CreatedAt = DateTime.Parse(reader.GetString(4)),
                            LastAuditAt = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)),
                            LastHealthScore = reader.GetInt32(6),
                            LastPageCount = reader.GetInt32(7),
                            CrawlCount = reader.GetInt32(8),
                            SettingsJson = reader.GetString(9)
                        };
                    }
                }

                // 2. Create new project if not found
                using var insertCmd = conn.CreateCommand();
                // The project starts with its name set to the domain, a health score of 100, no
                // pages, no crawls and empty settings. SELECT last_insert_rowid() in the same
                // command hands back the new id through ExecuteScalar.
                insertCmd.CommandText = @"
                    INSERT INTO projects (name, domain, base_url, created_at, last_health_score, last_page_count, crawl_count, settings_json)
                    VALUES (@name, @domain, @baseUrl, @createdAt, 100, 0, 0, '{}');
                    SELECT last_insert_rowid();
                ";
                insertCmd.Parameters.AddWithValue("@name", cleanDomain);
                insertCmd.Parameters.AddWithValue("@domain", cleanDomain);
                insertCmd.Parameters.AddWithValue("@baseUrl", baseUrl);
                insertCmd.Parameters.AddWithValue("@createdAt", DateTime.UtcNow.ToString("o"));

                // ExecuteScalar returns the SQLite integer as a long, hence the cast here and the
                // narrowing to int below.
                long newId = (long)insertCmd.ExecuteScalar()!;

                // Built from the inserted values, without reading the row back. CreatedAt takes a
                // fresh DateTime.UtcNow, so it can differ by a few ticks from the stored text, and
                // members not set here keep the ProjectRecord defaults.
                return new ProjectRecord
                {
                    Id = (int)newId,
                    Name = cleanDomain,
                    Domain = cleanDomain,
                    BaseUrl = baseUrl,
                    CreatedAt = DateTime.UtcNow,
                    LastHealthScore = 100
                };
            });
        }

        /// <summary>
        /// Reads every project, most recently audited first.
        /// </summary>
        public static async Task<List<ProjectRecord>> GetAllProjectsAsync()
        {
            await InitializeAsync();

            return await Task.Run(() =>
            {
                var results = new List<ProjectRecord>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var cmd = conn.CreateCommand();
                // SQLite puts NULLs last in a DESC sort, so projects never audited come after all
                // audited ones, and id DESC breaks ties. The "o" round-trip timestamps stored by
                // this class sort by time as plain text.
                cmd.CommandText = "SELECT id, name, domain, base_url, created_at, last_audit_at, last_health_score, last_page_count, crawl_count, settings_json FROM projects ORDER BY last_audit_at DESC, id DESC";

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new ProjectRecord
                    {
                        Id = reader.GetInt32(0),
                        Name = reader.GetString(1),
                        Domain = reader.GetString(2),
                        BaseUrl = reader.GetString(3),
                        CreatedAt = DateTime.Parse(reader.GetString(4)),
                        LastAuditAt = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5)),
                        LastHealthScore = reader.GetInt32(6),
                        LastPageCount = reader.GetInt32(7),
                        CrawlCount = reader.GetInt32(8),
                        SettingsJson = reader.GetString(9)
                    });
                }
                return results;
            });
        }

        /// <summary>
        /// Removes a project with all of its sessions, the pages, issues, links, images and schemas
        /// of those sessions, and its tracked keywords, in one transaction. It returns true after
        /// the commit and false after a rollback; any exception ends in false and nothing is
        /// deleted.
        /// </summary>
        public static async Task<bool> DeleteProjectAsync(int projectId, string domain = "")
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var transaction = conn.BeginTransaction();
                try
                {
                    // A null domain becomes "", and the SQL then falls back to matching by project
                    // id alone.
                    string cleanDomain = domain?.Trim() ?? "";

                    // 1. Collect all session IDs belonging to this project OR matching this domain URL
                    var sessionIdsToDelete = new List<int>();
                    using (var findCmd = conn.CreateCommand())
                    {
                        findCmd.Transaction = transaction;
                        // A session is picked when it belongs to the project id, or when a
                        // non-empty domain is exactly the host of its base_url (or the whole
                        // base_url). LIKE compares ASCII letters without regard to case. With an
                        // empty or null domain, only the project id decides.
                        findCmd.CommandText = @"
                            SELECT id FROM crawl_sessions 
                            WHERE project_id = @pid 
                               OR (@domain != '' AND (base_url = @domain OR base_url LIKE '%://' || @domain OR base_url LIKE '%://' || @domain || '/%' OR base_url LIKE '%://' || @domain || ':%'));
                        ";
                        findCmd.Parameters.AddWithValue("@pid", projectId);
                        findCmd.Parameters.AddWithValue("@domain", cleanDomain);

                        using var reader = findCmd.ExecuteReader();
                        while (reader.Read())
                        {
                            sessionIdsToDelete.Add(reader.GetInt32(0));
                        }
                    }

                    // 2. Delete all crawl data and issues for these sessions
                    foreach (int sid in sessionIdsToDelete)
                    {
                        // Child rows go before their session row. Each command joins the
                        // transaction, so a failure on any session undoes the deletes already done
                        // for earlier ones.
                        using var cmdPages = conn.CreateCommand();
                        cmdPages.Transaction = transaction;
                        cmdPages.CommandText = "DELETE FROM crawl_pages WHERE session_id = @sid;";
                        cmdPages.Parameters.AddWithValue("@sid", sid);
                        cmdPages.ExecuteNonQuery();

                        using var cmdIssues = conn.CreateCommand();
                        cmdIssues.Transaction = transaction;
                        cmdIssues.CommandText = "DELETE FROM audit_issues WHERE session_id = @sid;";
                        cmdIssues.Parameters.AddWithValue("@sid", sid);
                        cmdIssues.ExecuteNonQuery();

                        using var cmdLinks = conn.CreateCommand();
                        cmdLinks.Transaction = transaction;
                        cmdLinks.CommandText = "DELETE FROM crawl_internal_links WHERE session_id = @sid;";
                        cmdLinks.Parameters.AddWithValue("@sid", sid);
                        cmdLinks.ExecuteNonQuery();

                        using var cmdImgs = conn.CreateCommand();
                        cmdImgs.Transaction = transaction;
                        cmdImgs.CommandText = "DELETE FROM crawl_images WHERE session_id = @sid;";
                        cmdImgs.Parameters.AddWithValue("@sid", sid);
                        cmdImgs.ExecuteNonQuery();

                        using var cmdSchemas = conn.CreateCommand();
                        cmdSchemas.Transaction = transaction;
                        cmdSchemas.CommandText = "DELETE FROM crawl_schemas WHERE session_id = @sid;";
                        cmdSchemas.Parameters.AddWithValue("@sid", sid);
                        cmdSchemas.ExecuteNonQuery();
                    }

                    // 3. Delete crawl sessions linked to project OR domain
                    if (sessionIdsToDelete.Count > 0)
                    {
                        using var cmdSessions = conn.CreateCommand();
                        cmdSessions.Transaction = transaction;
                        // Repeats the selection predicate instead of listing the collected ids.
                        // Inside the same transaction it hits the same rows as the SELECT above.
                        // It is skipped when nothing matched, since there would be nothing to
                        // delete.
                        cmdSessions.CommandText = @"
                            DELETE FROM crawl_sessions 
                            WHERE project_id = @pid 
                               OR (@domain != '' AND (base_url = @domain OR base_url LIKE '%://' || @domain OR base_url LIKE '%://' || @domain || '/%' OR base_url LIKE '%://' || @domain || ':%'));
                        ";
                        cmdSessions.Parameters.AddWithValue("@pid", projectId);
                        cmdSessions.Parameters.AddWithValue("@domain", cleanDomain);
                        cmdSessions.ExecuteNonQuery();
                    }

                    // 4. Delete rank tracked keywords
                    using (var cmdRank = conn.CreateCommand())
                    {
                        cmdRank.Transaction = transaction;
                        // Keywords are removed by project id only; the domain plays no part here.
                        cmdRank.CommandText = "DELETE FROM rank_tracked_keywords WHERE project_id = @pid;";
                        cmdRank.Parameters.AddWithValue("@pid", projectId);
                        cmdRank.ExecuteNonQuery();
                    }

                    // 5. Delete project row by ID or Domain
                    using (var cmdProject = conn.CreateCommand())
                    {
                        cmdProject.Transaction = transaction;
                        // Removes the row with this id and also any project whose domain equals
                        // the given domain without regard to case, so a domain can remove several
                        // project rows at once.
                        cmdProject.CommandText = "DELETE FROM projects WHERE id = @pid OR (@domain != '' AND LOWER(domain) = LOWER(@domain));";
                        cmdProject.Parameters.AddWithValue("@pid", projectId);
                        cmdProject.Parameters.AddWithValue("@domain", cleanDomain);
                        cmdProject.ExecuteNonQuery();
                    }

                    // Only this commit makes the deletes visible; until then other connections
                    // still see every row.
                    transaction.Commit();
                    return true;
                }
                catch (Exception)
                {
                    // Undoes every delete in the batch; the caller learns of the failure only
                    // through the false result.
                    transaction.Rollback();
                    return false;
                }
            });
        }

        /// <summary>
        /// Writes a whole finished crawl in one transaction: the session row, one row per page with
        /// its images, internal links and schema, every issue of the summary, and the project's
        /// latest figures. Any failure rolls back everything and rethrows, so there is never a
        /// session without its pages. Returns the new session id.
        /// </summary>
        public static async Task<int> SaveCrawlSessionAsync(int projectId, string baseUrl, IList<SiteAuditResult> pages, AuditSummary summary, SiteInfo? siteInfo, double durationSeconds, string notes = "")
        {
            await InitializeAsync();

            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var transaction = conn.BeginTransaction();
                try
                {
                    using var sessCmd = conn.CreateCommand();
                    sessCmd.Transaction = transaction;
                    // The session's counts and scores come from the summary, not from the page
                    // rows, so they hold whatever the summary reports even when it disagrees with
                    // the list of pages.
                    sessCmd.CommandText = @"
                        INSERT INTO crawl_sessions (
                            project_id, base_url, crawled_at, total_pages, health_score,
                            page_seo_score, technical_score, crawl_health_score, site_security_score,
                            content_score, url_quality_score, critical_count, warning_count, notice_count, ok_count,
                            duration_seconds, notes, summary_json
                        ) VALUES (
                            @projId, @baseUrl, @crawledAt, @totalPages, @healthScore,
                            @pageSeo, @tech, @crawlHealth, @security,
                            @content, @urlQual, @crit, @warn, @notic, @ok,
                            @duration, @notes, @summaryJson
                        );
                        SELECT last_insert_rowid();
                    ";
                    sessCmd.Parameters.AddWithValue("@projId", projectId);
                    sessCmd.Parameters.AddWithValue("@baseUrl", baseUrl);
                    sessCmd.Parameters.AddWithValue("@crawledAt", DateTime.UtcNow.ToString("o"));
                    sessCmd.Parameters.AddWithValue("@totalPages", summary.TotalPages);
                    sessCmd.Parameters.AddWithValue("@healthScore", summary.OverallScore);
                    sessCmd.Parameters.AddWithValue("@pageSeo", summary.PageSeoScore);
                    sessCmd.Parameters.AddWithValue("@tech", summary.TechnicalScore);
                    sessCmd.Parameters.AddWithValue("@crawlHealth", summary.CrawlHealthScore);
                    sessCmd.Parameters.AddWithValue("@security", summary.SiteSecurityScore);
                    sessCmd.Parameters.AddWithValue("@content", summary.ContentQualityScore);
                    sessCmd.Parameters.AddWithValue("@urlQual", summary.UrlQualityScore);
                    sessCmd.Parameters.AddWithValue("@crit", summary.CriticalCount);
                    sessCmd.Parameters.AddWithValue("@warn", summary.WarningCount);
                    sessCmd.Parameters.AddWithValue("@notic", summary.NoticeCount);
                    sessCmd.Parameters.AddWithValue("@ok", summary.OkCount);
                    sessCmd.Parameters.AddWithValue("@duration", durationSeconds);
                    sessCmd.Parameters.AddWithValue("@notes", notes ?? "");
                    // The entire summary is also kept as JSON, so any member of it that has no
                    // column of its own can still be read back later.
                    sessCmd.Parameters.AddWithValue("@summaryJson", JsonSerializer.Serialize(summary));

                    long sessionId = (long)sessCmd.ExecuteScalar()!;

                    // Pages are inserted in list order. GetPagesForSessionAsync sorts by row id,
                    // so it returns them in this same order.
                    foreach (var page in pages)
                    {
                        using var pageCmd = conn.CreateCommand();
                        pageCmd.Transaction = transaction;
                        pageCmd.CommandText = @"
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
                        pageCmd.Parameters.AddWithValue("@sessId", sessionId);
                        pageCmd.Parameters.AddWithValue("@url", page.Url ?? "");
                        pageCmd.Parameters.AddWithValue("@status", page.StatusCode);
                        pageCmd.Parameters.AddWithValue("@score", page.HealthScore);
                        pageCmd.Parameters.AddWithValue("@seo", page.PageSeoScore);
                        pageCmd.Parameters.AddWithValue("@tech", page.TechnicalScore);
                        pageCmd.Parameters.AddWithValue("@content", page.ContentScore);
                        pageCmd.Parameters.AddWithValue("@urlQual", page.UrlQualityScore);
                        pageCmd.Parameters.AddWithValue("@sev", page.Severity ?? "OK");
                        pageCmd.Parameters.AddWithValue("@title", page.Title ?? "");
                        pageCmd.Parameters.AddWithValue("@titleLen", page.TitleLength);
                        pageCmd.Parameters.AddWithValue("@meta", page.MetaDescription ?? "");
                        pageCmd.Parameters.AddWithValue("@metaLen", page.MetaLength);
                        pageCmd.Parameters.AddWithValue("@h1Count", page.H1Count);
                        pageCmd.Parameters.AddWithValue("@h1Texts", page.H1Texts ?? "");
                        pageCmd.Parameters.AddWithValue("@inbound", page.InboundInternalLinks);
                        pageCmd.Parameters.AddWithValue("@intLinks", page.InternalLinks);
                        pageCmd.Parameters.AddWithValue("@extLinks", page.ExternalLinks);
                        pageCmd.Parameters.AddWithValue("@broken", page.BrokenInternalLinks);
                        // CrawlDepth is nullable. A null stays NULL in the column, which is the
                        // only nullable page column without a default.
                        pageCmd.Parameters.AddWithValue("@depth", (object?)page.CrawlDepth ?? DBNull.Value);
                        pageCmd.Parameters.AddWithValue("@loadTime", page.LoadTime);
                        pageCmd.Parameters.AddWithValue("@pageSize", page.PageSizeBytes);
                        pageCmd.Parameters.AddWithValue("@https", page.IsHttps ? 1 : 0);
                        pageCmd.Parameters.AddWithValue("@sitemap", page.InSitemap ? 1 : 0);
                        pageCmd.Parameters.AddWithValue("@orphan", page.IsOrphan ? 1 : 0);
                        pageCmd.Parameters.AddWithValue("@gap", page.SitemapGapStatus ?? "—");
                        pageCmd.Parameters.AddWithValue("@issues", page.Issues ?? "");
                        // The whole page object serialized. GetPagesForSessionAsync rebuilds pages
                        // from this text alone, so members without their own column survive only
                        // here.
                        pageCmd.Parameters.AddWithValue("@fullJson", JsonSerializer.Serialize(page));

                        pageCmd.ExecuteNonQuery();

                        // 1. Save Images
                        if (page.ImageAssets != null && page.ImageAssets.Count > 0)
                        {
                            // Image width, height and size fall back to 0 and the format to "JPG"
                            // when unknown. Loading is always stored as "eager" on this path.
                            foreach (var img in page.ImageAssets)
                            {
                                using var imgCmd = conn.CreateCommand();
                                imgCmd.Transaction = transaction;
                                imgCmd.CommandText = @"
                                    INSERT INTO crawl_images (session_id, page_url, image_url, alt, width, height, format, file_size_bytes, loading)
                                    VALUES (@sid, @purl, @iurl, @alt, @w, @h, @fmt, @sz, @ld);";
                                imgCmd.Parameters.AddWithValue("@sid", sessionId);
                                imgCmd.Parameters.AddWithValue("@purl", page.Url ?? "");
                                imgCmd.Parameters.AddWithValue("@iurl", img.Url ?? "");
                                imgCmd.Parameters.AddWithValue("@alt", img.Alt ?? "");
                                imgCmd.Parameters.AddWithValue("@w", img.Width ?? 0);
                                imgCmd.Parameters.AddWithValue("@h", img.Height ?? 0);
                                imgCmd.Parameters.AddWithValue("@fmt", img.Extension ?? "JPG");
                                imgCmd.Parameters.AddWithValue("@sz", img.FileSizeBytes ?? 0);
                                imgCmd.Parameters.AddWithValue("@ld", "eager");
                                imgCmd.ExecuteNonQuery();
                            }
                        }

                        // 2. Save Internal Links
                        if (page.OutboundInternalLinkTargets != null && page.OutboundInternalLinkTargets.Count > 0)
                        {
                            foreach (var target in page.OutboundInternalLinkTargets)
                            {
                                using var linkCmd = conn.CreateCommand();
                                linkCmd.Transaction = transaction;
                                // Each outbound target gets one link row with empty anchor text,
                                // followed, internal and status 200.
                                // UpdateCrawlPagesPostAnalysisAsync later replaces the status with
                                // the target page's own, for targets that were crawled.
                                linkCmd.CommandText = @"
                                    INSERT INTO crawl_internal_links (session_id, source_url, target_url, anchor_text, is_internal, is_follow, status_code, click_depth)
                                    VALUES (@sid, @src, @tgt, '', 1, 1, 200, @cd);";
                                linkCmd.Parameters.AddWithValue("@sid", sessionId);
                                linkCmd.Parameters.AddWithValue("@src", page.Url ?? "");
                                linkCmd.Parameters.AddWithValue("@tgt", target ?? "");
                                // Click depth is one past the source page's crawl depth, with an
                                // unknown depth counted as 0. Example: a link found on a page at
                                // depth 2 is stored with click depth 3, and one on a page of
                                // unknown depth with 1.
                                linkCmd.Parameters.AddWithValue("@cd", (page.CrawlDepth ?? 0) + 1);
                                linkCmd.ExecuteNonQuery();
                            }
                        }

                        // 3. Save Schemas
                        if (page.HasSchema && !string.IsNullOrWhiteSpace(page.SchemaTypes))
                        {
                            // One schema row per page, holding the page's whole SchemaTypes text
                            // as the type, not one row per type. The format is always 'JSON-LD' on
                            // this path.
                            using var schemaCmd = conn.CreateCommand();
                            schemaCmd.Transaction = transaction;
                            schemaCmd.CommandText = @"
                                INSERT INTO crawl_schemas (session_id, page_url, schema_format, schema_type, is_valid, raw_json, validation_errors)
                                VALUES (@sid, @purl, 'JSON-LD', @typ, @val, @raw, @err);";
                            schemaCmd.Parameters.AddWithValue("@sid", sessionId);
                            schemaCmd.Parameters.AddWithValue("@purl", page.Url ?? "");
                            schemaCmd.Parameters.AddWithValue("@typ", page.SchemaTypes ?? "Generic");
                            schemaCmd.Parameters.AddWithValue("@val", page.HasSchemaValidationErrors ? 0 : 1);
                            schemaCmd.Parameters.AddWithValue("@raw", page.SchemaJson ?? "");
                            // Validation messages are joined with " | ", the same separator
                            // GetSchemasForSessionAsync splits on when it reads them back.
                            schemaCmd.Parameters.AddWithValue("@err", string.Join(" | ", page.SchemaValidationIssues ?? new List<string>()));
                            schemaCmd.ExecuteNonQuery();
                        }
                    }

                    // A null issue list inserts no issue rows; the session and project updates
                    // still happen.
                    if (summary.AllIssues != null)
                    {
                        foreach (var issue in summary.AllIssues)
                        {
            // Each blank field of the issue is filled from the registry definition found by the
            // issue name. A category of "General" counts as blank, and impact and priority count
            // as blank when 0 or below.
            var def = IssueRegistry.GetDefinition(issue.IssueName);
            string code = !string.IsNullOrEmpty(issue.IssueCode) ? issue.IssueCode : def.Code;
            string category = (!string.IsNullOrEmpty(issue.Category) && issue.Category != "General") ? issue.Category : def.Category;
            int impact = issue.Impact > 0 ? issue.Impact : def.Impact;
            // Priority fallback by severity: an issue without a priority of its own gets 90 when
            // Critical, 60 when Warning, and 30 for any other severity text, including "Notice" or
            // a different case such as "critical".
            int priority = issue.Priority > 0 ? issue.Priority : (issue.Severity == "Critical" ? 90 : (issue.Severity == "Warning" ? 60 : 30));
            string why = !string.IsNullOrEmpty(issue.WhyItMatters) ? issue.WhyItMatters : def.WhyItMatters;
            string rec = !string.IsNullOrEmpty(issue.Recommendation) ? issue.Recommendation : def.Recommendation;
            string area = !string.IsNullOrEmpty(issue.ImplementationArea) ? issue.ImplementationArea : def.ImplementationArea;
            string vrule = !string.IsNullOrEmpty(issue.VerificationRule) ? issue.VerificationRule : def.VerificationRule;

                            // Every issue starts as a task with status "New", assigned to
                            // "Unassigned", with empty notes and evidence; UpdateIssueTaskAsync
                            // changes these later.
                            using var issCmd = conn.CreateCommand();
                            issCmd.Transaction = transaction;
                            issCmd.CommandText = @"
                                INSERT INTO audit_issues (
                                    session_id, issue_code, issue_name, category, severity,
                                    impact, priority, affected_count, coverage_percent, affected_urls_json,
                                    recommendation, evidence_snippet, status, assigned_to,
                                    implementation_area, why_it_matters, verification_rule, notes,
                                    verification_evidence, updated_at
                                ) VALUES (
                                    @sessId, @code, @name, @cat, @sev,
                                    @impact, @priority, @count, @cov, @urlsJson,
                                    @rec, @evidence, @status, @assigned,
                                    @area, @why, @vrule, @notes,
                                    @vevidence, @updatedAt
                                );
                            ";
                            issCmd.Parameters.AddWithValue("@sessId", sessionId);
                            issCmd.Parameters.AddWithValue("@code", code);
                            issCmd.Parameters.AddWithValue("@name", issue.IssueName);
                            issCmd.Parameters.AddWithValue("@cat", category);
                            issCmd.Parameters.AddWithValue("@sev", issue.Severity);
                            issCmd.Parameters.AddWithValue("@impact", impact);
                            issCmd.Parameters.AddWithValue("@priority", priority);
                            issCmd.Parameters.AddWithValue("@count", issue.AffectedCount);
                            issCmd.Parameters.AddWithValue("@cov", issue.CoveragePercent);
                            issCmd.Parameters.AddWithValue("@urlsJson", JsonSerializer.Serialize(issue.AffectedUrls ?? new List<string>()));
                            issCmd.Parameters.AddWithValue("@rec", rec);
                            issCmd.Parameters.AddWithValue("@evidence", "");
                            issCmd.Parameters.AddWithValue("@status", "New");
                            issCmd.Parameters.AddWithValue("@assigned", "Unassigned");
                            issCmd.Parameters.AddWithValue("@area", area);
                            issCmd.Parameters.AddWithValue("@why", why);
                            issCmd.Parameters.AddWithValue("@vrule", vrule);
                            issCmd.Parameters.AddWithValue("@notes", "");
                            issCmd.Parameters.AddWithValue("@vevidence", "");
                            issCmd.Parameters.AddWithValue("@updatedAt", DateTime.UtcNow.ToString("o"));
                            issCmd.ExecuteNonQuery();
                        }
                    }

                    // Copies the newest score and page count onto the project and adds one to its
                    // crawl count, inside the same transaction as the session, so the counter
                    // moves only when the session is kept.
                    using var projCmd = conn.CreateCommand();
                    projCmd.Transaction = transaction;
                    projCmd.CommandText = @"
                        UPDATE projects SET
                            last_audit_at = @lastAudit,
                            last_health_score = @lastScore,
                            last_page_count = @lastCount,
                            crawl_count = crawl_count + 1
                        WHERE id = @projId;
                    ";
                    projCmd.Parameters.AddWithValue("@lastAudit", DateTime.UtcNow.ToString("o"));
                    projCmd.Parameters.AddWithValue("@lastScore", summary.OverallScore);
                    projCmd.Parameters.AddWithValue("@lastCount", summary.TotalPages);
                    projCmd.Parameters.AddWithValue("@projId", projectId);
                    projCmd.ExecuteNonQuery();

                    // Commits session, pages, children, issues and project update together.
                    transaction.Commit();
                    return (int)sessionId;
                }
                catch
                {
                    // Undoes every insert and rethrows, so the caller sees the original exception.
                    transaction.Rollback();
                    throw;
                }
            });
        }

        /// <summary>
        /// Inserts a placeholder session before a crawl runs: no pages, every score at 100, zero
        /// counts and notes "In Progress". The returned id is what UpdateCrawlSessionSummaryAsync
        /// fills in later. A placeholder with page rows but no summary is repaired by
        /// InitializeAsync on the next start.
        /// </summary>
        public static async Task<int> CreateCrawlSessionAsync(int projectId, string baseUrl)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    INSERT INTO crawl_sessions (
                        project_id, base_url, crawled_at, total_pages, health_score,
                        page_seo_score, technical_score, crawl_health_score, site_security_score,
                        content_score, url_quality_score, critical_count, warning_count, notice_count, ok_count,
                        duration_seconds, notes, summary_json
                    ) VALUES (
                        @projId, @baseUrl, @crawledAt, 0, 100,
                        100, 100, 100, 100,
                        100, 100, 0, 0, 0, 0,
                        0, 'In Progress', '{}'
                    );
                    SELECT last_insert_rowid();
                ";
                cmd.Parameters.AddWithValue("@projId", projectId);
                cmd.Parameters.AddWithValue("@baseUrl", baseUrl);
                cmd.Parameters.AddWithValue("@crawledAt", DateTime.UtcNow.ToString("o"));

                long sessionId = (long)cmd.ExecuteScalar()!;
                return (int)sessionId;
            });
        }

        /// <summary>
        /// Completes a session made by CreateCrawlSessionAsync: writes the summary's figures over
        /// the placeholder, inserts the summary's issues and updates the project, in one
        /// transaction that rolls back and rethrows on failure. Each call inserts a fresh set of
        /// issues and adds one more to the project's crawl count, so rows from an earlier call stay
        /// alongside.
        /// </summary>
        public static async Task UpdateCrawlSessionSummaryAsync(int projectId, int sessionId, AuditSummary summary, SiteInfo? siteInfo, double durationSeconds, string notes = "")
        {
            await InitializeAsync();
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var transaction = conn.BeginTransaction();
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"
                        UPDATE crawl_sessions SET
                            total_pages = @totalPages,
                            health_score = @healthScore,
                            page_seo_score = @pageSeo,
                            technical_score = @tech,
                            crawl_health_score = @crawlHealth,
                            site_security_score = @security,
                            content_score = @content,
                            url_quality_score = @urlQual,
                            critical_count = @crit,
                            warning_count = @warn,
                            notice_count = @notic,
                            ok_count = @ok,
                            duration_seconds = @duration,
                            notes = @notes,
                            summary_json = @summaryJson
                        WHERE id = @sessId;
                    ";
                    cmd.Parameters.AddWithValue("@sessId", sessionId);
                    cmd.Parameters.AddWithValue("@totalPages", summary.TotalPages);
                    cmd.Parameters.AddWithValue("@healthScore", summary.OverallScore);
                    cmd.Parameters.AddWithValue("@pageSeo", summary.PageSeoScore);
                    cmd.Parameters.AddWithValue("@tech", summary.TechnicalScore);
                    cmd.Parameters.AddWithValue("@crawlHealth", summary.CrawlHealthScore);
                    cmd.Parameters.AddWithValue("@security", summary.SiteSecurityScore);
                    cmd.Parameters.AddWithValue("@content", summary.ContentQualityScore);
                    cmd.Parameters.AddWithValue("@urlQual", summary.UrlQualityScore);
                    cmd.Parameters.AddWithValue("@crit", summary.CriticalCount);
                    cmd.Parameters.AddWithValue("@warn", summary.WarningCount);
                    cmd.Parameters.AddWithValue("@notic", summary.NoticeCount);
                    cmd.Parameters.AddWithValue("@ok", summary.OkCount);
                    cmd.Parameters.AddWithValue("@duration", durationSeconds);
                    // Empty or null notes are stored as "Completed", replacing the placeholder's
                    // "In Progress".
                    cmd.Parameters.AddWithValue("@notes", string.IsNullOrEmpty(notes) ? "Completed" : notes);
                    cmd.Parameters.AddWithValue("@summaryJson", JsonSerializer.Serialize(summary));
                    cmd.ExecuteNonQuery();

                    // Blank issue fields are filled and priorities derived exactly as in
                    // SaveCrawlSessionAsync.
                    if (summary.AllIssues != null)
                    {
                        foreach (var issue in summary.AllIssues)
                        {
            var def = IssueRegistry.GetDefinition(issue.IssueName);
            string code = !string.IsNullOrEmpty(issue.IssueCode) ? issue.IssueCode : def.Code;
            string category = (!string.IsNullOrEmpty(issue.Category) && issue.Category != "General") ? issue.Category : def.Category;
            int impact = issue.Impact > 0 ? issue.Impact : def.Impact;
            int priority = issue.Priority > 0 ? issue.Priority : (issue.Severity == "Critical" ? 90 : (issue.Severity == "Warning" ? 60 : 30));
            string why = !string.IsNullOrEmpty(issue.WhyItMatters) ? issue.WhyItMatters : def.WhyItMatters;
            string rec = !string.IsNullOrEmpty(issue.Recommendation) ? issue.Recommendation : def.Recommendation;
            string area = !string.IsNullOrEmpty(issue.ImplementationArea) ? issue.ImplementationArea : def.ImplementationArea;
            string vrule = !string.IsNullOrEmpty(issue.VerificationRule) ? issue.VerificationRule : def.VerificationRule;

                            using var issCmd = conn.CreateCommand();
                            issCmd.Transaction = transaction;
                            issCmd.CommandText = @"
                                INSERT INTO audit_issues (
                                    session_id, issue_code, issue_name, category, severity,
                                    impact, priority, affected_count, coverage_percent, affected_urls_json,
                                    recommendation, evidence_snippet, status, assigned_to,
                                    implementation_area, why_it_matters, verification_rule, notes,
                                    verification_evidence, updated_at
                                ) VALUES (
                                    @sessId, @code, @name, @cat, @sev,
                                    @impact, @priority, @count, @cov, @urlsJson,
                                    @rec, @evidence, @status, @assigned,
                                    @area, @why, @vrule, @notes,
                                    @vevidence, @updatedAt
                                );
                            ";
                            issCmd.Parameters.AddWithValue("@sessId", sessionId);
                            issCmd.Parameters.AddWithValue("@code", code);
                            issCmd.Parameters.AddWithValue("@name", issue.IssueName);
                            issCmd.Parameters.AddWithValue("@cat", category);
                            issCmd.Parameters.AddWithValue("@sev", issue.Severity);
                            issCmd.Parameters.AddWithValue("@impact", impact);
                            issCmd.Parameters.AddWithValue("@priority", priority);
                            issCmd.Parameters.AddWithValue("@count", issue.AffectedCount);
                            issCmd.Parameters.AddWithValue("@cov", issue.CoveragePercent);
                            issCmd.Parameters.AddWithValue("@urlsJson", JsonSerializer.Serialize(issue.AffectedUrls ?? new List<string>()));
                            issCmd.Parameters.AddWithValue("@rec", rec);
                            issCmd.Parameters.AddWithValue("@evidence", "");
                            issCmd.Parameters.AddWithValue("@status", "New");
                            issCmd.Parameters.AddWithValue("@assigned", "Unassigned");
                            issCmd.Parameters.AddWithValue("@area", area);
                            issCmd.Parameters.AddWithValue("@why", why);
                            issCmd.Parameters.AddWithValue("@vrule", vrule);
                            issCmd.Parameters.AddWithValue("@notes", "");
                            issCmd.Parameters.AddWithValue("@vevidence", "");
                            issCmd.Parameters.AddWithValue("@updatedAt", DateTime.UtcNow.ToString("o"));
                            issCmd.ExecuteNonQuery();
                        }
                    }

                    // The project takes this session's score and page count and one more crawl, in
                    // the same transaction as the summary.
                    using var projCmd = conn.CreateCommand();
                    projCmd.Transaction = transaction;
                    projCmd.CommandText = @"
                        UPDATE projects SET
                            last_audit_at = @lastAudit,
                            last_health_score = @lastScore,
                            last_page_count = @lastCount,
                            crawl_count = crawl_count + 1
                        WHERE id = @projId;
                    ";
                    projCmd.Parameters.AddWithValue("@lastAudit", DateTime.UtcNow.ToString("o"));
                    projCmd.Parameters.AddWithValue("@lastScore", summary.OverallScore);
                    projCmd.Parameters.AddWithValue("@lastCount", summary.TotalPages);
                    projCmd.Parameters.AddWithValue("@projId", projectId);
                    projCmd.ExecuteNonQuery();

                    // Summary, issues and project figures become visible together.
                    transaction.Commit();
                }
                catch
                {
                    // Undoes the summary update and every issue insert, then rethrows to the
                    // caller.
                    transaction.Rollback();
                    throw;
                }
            });
        }

        /// <summary>
        /// Updates page rows in place, matched by session id and exact url. A page with no stored
        /// row changes nothing and is not inserted, and all rows sharing a url receive the same
        /// values. Only the listed columns change, so the stored sub-scores keep their earlier
        /// values. Each stored link to a page takes that page's status (a followed redirect counts
        /// as 301); links to pages not crawled keep 200. A null or empty list returns before
        /// anything is opened. Any failure rolls back the whole batch and is swallowed, so the
        /// caller sees no error.
        /// </summary>
        public static async Task UpdateCrawlPagesPostAnalysisAsync(int sessionId, IList<SiteAuditResult> pages)
        {
            // Checked before InitializeAsync, so an empty batch opens no connection at all.
            if (pages == null || pages.Count == 0) return;
            await InitializeAsync();

            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                using var transaction = conn.BeginTransaction();
                try
                {
                    // One prepared UPDATE reused for every page; only the parameter values change
                    // in the loop.
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"
                        UPDATE crawl_pages SET
                            broken_internal_links = @broken,
                            inbound_internal_links = @inbound,
                            is_orphan = @orphan,
                            sitemap_gap = @gap,
                            issues_text = @issues,
                            severity = @sev,
                            health_score = @score,
                            full_data_json = @fullJson
                        WHERE session_id = @sessId AND url = @url;
                    ";

                    // Parameters are declared once with their SQLite types and given values per
                    // page. The session id is the same for every page, so it is set once before
                    // the loop.
                    var pBroken = cmd.Parameters.Add("@broken", SqliteType.Integer);
                    var pInbound = cmd.Parameters.Add("@inbound", SqliteType.Integer);
                    var pOrphan = cmd.Parameters.Add("@orphan", SqliteType.Integer);
                    var pGap = cmd.Parameters.Add("@gap", SqliteType.Text);
                    var pIssues = cmd.Parameters.Add("@issues", SqliteType.Text);
                    var pSev = cmd.Parameters.Add("@sev", SqliteType.Text);
                    var pScore = cmd.Parameters.Add("@score", SqliteType.Integer);
                    var pFullJson = cmd.Parameters.Add("@fullJson", SqliteType.Text);
                    var pSessId = cmd.Parameters.Add("@sessId", SqliteType.Integer);
                    var pUrl = cmd.Parameters.Add("@url", SqliteType.Text);

                    pSessId.Value = sessionId;

                    // Second reused command, for the stored links that point at each page.
                    using var linkCmd = conn.CreateCommand();
                    linkCmd.Transaction = transaction;
                    linkCmd.CommandText = "UPDATE crawl_internal_links SET status_code = @status WHERE session_id = @sessId AND target_url = @url;";
                    var lStatus = linkCmd.Parameters.Add("@status", SqliteType.Integer);
                    var lUrl = linkCmd.Parameters.Add("@url", SqliteType.Text);
                    linkCmd.Parameters.AddWithValue("@sessId", sessionId);

                    foreach (var p in pages)
                    {
                        pUrl.Value = p.Url ?? "";
                        lUrl.Value = p.Url ?? "";
                        // Any followed redirect makes every link to the page read 301, whatever
                        // the final status. Example: a page reached after 2 redirects that ends at
                        // 200 gives its links 301, while one with no redirects and status 404
                        // gives them 404.
                        lStatus.Value = p.RedirectCount > 0 ? 301 : p.StatusCode;
                        linkCmd.ExecuteNonQuery();
                        pBroken.Value = p.BrokenInternalLinks;
                        pInbound.Value = p.InboundInternalLinks;
                        pOrphan.Value = p.IsOrphan ? 1 : 0;
                        pGap.Value = p.SitemapGapStatus ?? "—";
                        pIssues.Value = p.Issues ?? "";
                        pSev.Value = p.Severity ?? "OK";
                        pScore.Value = p.HealthScore;
                        pFullJson.Value = JsonSerializer.Serialize(p);

                        // Runs once per page url. A page with no stored row changes nothing here,
                        // while its link statuses above are still updated.
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch (Exception)
                {
                    // The exception goes no further than this rollback.
                    transaction.Rollback();
                }
            });
        }

        /// <summary>
        /// Sessions of one project, newest first by id. Null notes read as "" and a null summary as
        /// "{}".
        /// </summary>
        public static async Task<List<CrawlSessionRecord>> GetCrawlSessionsAsync(int projectId)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                var results = new List<CrawlSessionRecord>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, project_id, base_url, crawled_at, total_pages, health_score,
                           page_seo_score, technical_score, crawl_health_score, site_security_score,
                           content_score, url_quality_score, critical_count, warning_count, notice_count, ok_count,
                           duration_seconds, notes, summary_json
                    FROM crawl_sessions
                    WHERE project_id = @projId
                    ORDER BY id DESC;
                ";
                cmd.Parameters.AddWithValue("@projId", projectId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new CrawlSessionRecord
                    {
                        Id = reader.GetInt32(0),
                        ProjectId = reader.GetInt32(1),
                        BaseUrl = reader.GetString(2),
                        CrawledAt = DateTime.Parse(reader.GetString(3)),
                        TotalPages = reader.GetInt32(4),
                        HealthScore = reader.GetInt32(5),
                        PageSeoScore = reader.GetInt32(6),
                        TechnicalScore = reader.GetInt32(7),
                        CrawlHealthScore = reader.GetInt32(8),
                        SiteSecurityScore = reader.GetInt32(9),
                        ContentScore = reader.GetInt32(10),
                        UrlQualityScore = reader.GetInt32(11),
                        CriticalCount = reader.GetInt32(12),
                        WarningCount = reader.GetInt32(13),
                        NoticeCount = reader.GetInt32(14),
                        OkCount = reader.GetInt32(15),
                        DurationSeconds = reader.GetDouble(16),
                        Notes = reader.IsDBNull(17) ? "" : reader.GetString(17),
                        SummaryJson = reader.IsDBNull(18) ? "{}" : reader.GetString(18)
                    });
                }
                return results;
            });
        }

        /// <summary>
        /// Sessions that belong to the project or whose base url contains the cleaned domain
        /// anywhere, newest first.
        /// </summary>
        public static async Task<List<CrawlSessionRecord>> GetCrawlSessionsForDomainAsync(string domain, int projectId)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                var results = new List<CrawlSessionRecord>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();

                string cleanDomain = domain.Trim().ToLowerInvariant()
                                           .Replace("https://", "")
                                           .Replace("http://", "")
                                           .TrimEnd('/');

                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, project_id, base_url, crawled_at, total_pages, health_score,
                           page_seo_score, technical_score, crawl_health_score, site_security_score,
                           content_score, url_quality_score, critical_count, warning_count, notice_count, ok_count,
                           duration_seconds, notes, summary_json
                    FROM crawl_sessions
                    WHERE project_id = @projId 
                       OR base_url LIKE @domainPattern
                    ORDER BY id DESC;
                ";
                cmd.Parameters.AddWithValue("@projId", projectId);
                cmd.Parameters.AddWithValue("@domainPattern", "%" + cleanDomain + "%");

                using var reader = cmd.ExecuteReader();
                // Keeps each session id once in the list.
                var seenIds = new HashSet<int>();
                while (reader.Read())
                {
                    int sessionId = reader.GetInt32(0);
                    if (seenIds.Add(sessionId))
                    {
                        results.Add(new CrawlSessionRecord
                        {
                            Id = sessionId,
                            ProjectId = reader.GetInt32(1),
                            BaseUrl = reader.GetString(2),
                            CrawledAt = DateTime.Parse(reader.GetString(3)),
                            TotalPages = reader.GetInt32(4),
                            HealthScore = reader.GetInt32(5),
                            PageSeoScore = reader.GetInt32(6),
                            TechnicalScore = reader.GetInt32(7),
                            CrawlHealthScore = reader.GetInt32(8),
                            SiteSecurityScore = reader.GetInt32(9),
                            ContentScore = reader.GetInt32(10),
                            UrlQualityScore = reader.GetInt32(11),
                            CriticalCount = reader.GetInt32(12),
                            WarningCount = reader.GetInt32(13),
                            NoticeCount = reader.GetInt32(14),
                            OkCount = reader.GetInt32(15),
                            DurationSeconds = reader.GetDouble(16),
                            Notes = reader.IsDBNull(17) ? "" : reader.GetString(17),
                            SummaryJson = reader.IsDBNull(18) ? "{}" : reader.GetString(18)
                        });
                    }
                }
                return results;
            });
        }

        /// <summary>
        /// Rebuilds project rows from the sessions table: each distinct base url is mapped to its
        /// host, a project is found or created for that host, its figures are refreshed, and
        /// sessions without a project are attached to it. Runs without a transaction, and every
        /// error is swallowed, so steps done before a failure remain.
        /// </summary>
        public static async Task SyncProjectsFromCrawlSessionsAsync()
        {
            await InitializeAsync();
            await Task.Run(() =>
            {
                try
                {
                    using var conn = new SqliteConnection(_connectionString);
                    conn.Open();

                    // 1. Get distinct domains/urls + session stats from crawl_sessions
                    var domainStats = new List<(string BaseUrl, int Count, string MaxDate, int LastScore, int LastPages)>();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            SELECT base_url, COUNT(*) as cnt, MAX(crawled_at) as max_date,
                                   (SELECT health_score FROM crawl_sessions s2 WHERE s2.base_url = s1.base_url ORDER BY id DESC LIMIT 1) as last_score,
                                   (SELECT total_pages FROM crawl_sessions s3 WHERE s3.base_url = s1.base_url ORDER BY id DESC LIMIT 1) as last_pages
                            FROM crawl_sessions s1
                            WHERE base_url IS NOT NULL AND TRIM(base_url) != ''
                            GROUP BY base_url;
                        ";
                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            // A null score reads as 100 and a null page count as 0, matching the
                            // defaults of a new project.
                            domainStats.Add((
                                reader.GetString(0),
                                reader.GetInt32(1),
                                reader.IsDBNull(2) ? "" : reader.GetString(2),
                                reader.IsDBNull(3) ? 100 : reader.GetInt32(3),
                                reader.IsDBNull(4) ? 0 : reader.GetInt32(4)
                            ));
                        }
                    }

                    // 2. For each distinct base URL/domain in crawl_sessions
                    foreach (var stat in domainStats)
                    {
                        string domain = "";
                        try
                        {
                            // Host as in GetOrCreateProjectAsync, so sessions and the projects
                            // made from them share the same domain text.
                            var uri = new Uri(stat.BaseUrl);
                            domain = uri.Host.ToLowerInvariant();
                        }
                        catch
                        {
                            // Fallback for urls the Uri constructor rejects: lowercased, scheme
                            // and trailing slashes stripped, path kept.
                            domain = stat.BaseUrl.Trim().ToLowerInvariant()
                                             .Replace("https://", "")
                                             .Replace("http://", "")
                                             .TrimEnd('/');
                        }

                        // A url that reduces to nothing is skipped; no project is made for it.
                        if (string.IsNullOrWhiteSpace(domain)) continue;

                        // Check if project exists by domain
                        int projId = 0;
                        using (var findCmd = conn.CreateCommand())
                        {
                            findCmd.CommandText = "SELECT id FROM projects WHERE domain = @domain LIMIT 1";
                            findCmd.Parameters.AddWithValue("@domain", domain);
                            var res = findCmd.ExecuteScalar();
                            if (res != null && res != DBNull.Value)
                            {
                                projId = Convert.ToInt32(res);
                            }
                        }

                        // No project for the host yet: the new row takes the group's session
                        // count, latest time, score and page count directly.
                        if (projId == 0)
                        {
                            // Create new project mapping this domain
                            using (var insertCmd = conn.CreateCommand())
                            {
                                insertCmd.CommandText = @"
                                INSERT INTO projects (name, domain, base_url, created_at, last_audit_at, last_health_score, last_page_count, crawl_count, settings_json)
                                VALUES (@name, @domain, @baseUrl, @createdAt, @lastAuditAt, @lastHealthScore, @lastPageCount, @crawlCount, '{}');
                                SELECT last_insert_rowid();
                            ";
                                insertCmd.Parameters.AddWithValue("@name", domain);
                                insertCmd.Parameters.AddWithValue("@domain", domain);
                                insertCmd.Parameters.AddWithValue("@baseUrl", stat.BaseUrl);
                                insertCmd.Parameters.AddWithValue("@createdAt", DateTime.UtcNow.ToString("o"));
                                insertCmd.Parameters.AddWithValue("@lastAuditAt", string.IsNullOrWhiteSpace(stat.MaxDate) ? (object)DBNull.Value : stat.MaxDate);
                                insertCmd.Parameters.AddWithValue("@lastHealthScore", stat.LastScore);
                                insertCmd.Parameters.AddWithValue("@lastPageCount", stat.LastPages);
                                insertCmd.Parameters.AddWithValue("@crawlCount", stat.Count);

                                projId = Convert.ToInt32(insertCmd.ExecuteScalar());
                            }
                        }
                        else
                        {
                            // Update project metrics/counts if needed
                            using (var updateCmd = conn.CreateCommand())
                            {
                                // crawl_count only rises through MAX, and a NULL date keeps the
                                // stored one. Score and page count are always overwritten, so when
                                // several base urls share one host, whichever group is processed
                                // last sets them, and the count becomes the largest single
                                // group's, not the sum.
                                updateCmd.CommandText = @"
                                UPDATE projects SET 
                                    crawl_count = MAX(crawl_count, @crawlCount),
                                    last_audit_at = COALESCE(@lastAuditAt, last_audit_at),
                                    last_health_score = @lastHealthScore,
                                    last_page_count = @lastPageCount
                                WHERE id = @id;
                            ";
                                updateCmd.Parameters.AddWithValue("@crawlCount", stat.Count);
                                updateCmd.Parameters.AddWithValue("@lastAuditAt", string.IsNullOrWhiteSpace(stat.MaxDate) ? (object)DBNull.Value : stat.MaxDate);
                                updateCmd.Parameters.AddWithValue("@lastHealthScore", stat.LastScore);
                                updateCmd.Parameters.AddWithValue("@lastPageCount", stat.LastPages);
                                updateCmd.Parameters.AddWithValue("@id", projId);
                                updateCmd.ExecuteNonQuery();
                            }
                        }

                        // Assign sessions with unassigned project (0) and same base_url to this project
                        using (var assignCmd = conn.CreateCommand())
                        {
                            // Only sessions with project 0 or NULL are attached; sessions already
                            // owned by some project keep their owner.
                            assignCmd.CommandText = "UPDATE crawl_sessions SET project_id = @projId WHERE base_url = @bUrl AND (project_id = 0 OR project_id IS NULL)";
                            assignCmd.Parameters.AddWithValue("@projId", projId);
                            assignCmd.Parameters.AddWithValue("@bUrl", stat.BaseUrl);
                            assignCmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// One session by id, or null when no row has that id.
        /// </summary>
        public static async Task<CrawlSessionRecord?> GetCrawlSessionByIdAsync(int sessionId)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, project_id, base_url, crawled_at, total_pages, health_score,
                           page_seo_score, technical_score, crawl_health_score, site_security_score,
                           content_score, url_quality_score, critical_count, warning_count, notice_count, ok_count,
                           duration_seconds, notes, summary_json
                    FROM crawl_sessions
                    WHERE id = @sessId LIMIT 1;
                ";
                cmd.Parameters.AddWithValue("@sessId", sessionId);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    return new CrawlSessionRecord
                    {
                        Id = reader.GetInt32(0),
                        ProjectId = reader.GetInt32(1),
                        BaseUrl = reader.GetString(2),
                        CrawledAt = DateTime.Parse(reader.GetString(3)),
                        TotalPages = reader.GetInt32(4),
                        HealthScore = reader.GetInt32(5),
                        PageSeoScore = reader.GetInt32(6),
                        TechnicalScore = reader.GetInt32(7),
                        CrawlHealthScore = reader.GetInt32(8),
                        SiteSecurityScore = reader.GetInt32(9),
                        ContentScore = reader.GetInt32(10),
                        UrlQualityScore = reader.GetInt32(11),
                        CriticalCount = reader.GetInt32(12),
                        WarningCount = reader.GetInt32(13),
                        NoticeCount = reader.GetInt32(14),
                        OkCount = reader.GetInt32(15),
                        DurationSeconds = reader.GetDouble(16),
                        Notes = reader.IsDBNull(17) ? "" : reader.GetString(17),
                        SummaryJson = reader.IsDBNull(18) ? "{}" : reader.GetString(18)
                    };
                }
                return null;
            });
        }

        /// <summary>
        /// Issues of a session in the shorter issue form, most impactful first and then by how many
        /// pages they touch.
        /// </summary>
        public static async Task<List<IssueRecord>> GetIssuesForSessionAsync(int sessionId)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                var results = new List<IssueRecord>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, session_id, issue_code, issue_name, category, severity,
                           impact, affected_count, coverage_percent, affected_urls_json,
                           recommendation, evidence_snippet
                    FROM audit_issues
                    WHERE session_id = @sessId
                    ORDER BY impact DESC, affected_count DESC;
                ";
                cmd.Parameters.AddWithValue("@sessId", sessionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL url list reads as "[]". Text that is not a JSON string array gives an
                    // empty list, while AffectedUrlsJson keeps the stored text as it is.
                    string urlsJson = reader.IsDBNull(9) ? "[]" : reader.GetString(9);
                    List<string> urls;
                    try
                    {
                        urls = JsonSerializer.Deserialize<List<string>>(urlsJson) ?? new List<string>();
                    }
                    catch
                    {
                        urls = new List<string>();
                    }

                    results.Add(new IssueRecord
                    {
                        Id = reader.GetInt32(0),
                        SessionId = reader.GetInt32(1),
                        IssueCode = reader.GetString(2),
                        IssueName = reader.GetString(3),
                        Category = reader.GetString(4),
                        Severity = reader.GetString(5),
                        Impact = reader.GetInt32(6),
                        AffectedCount = reader.GetInt32(7),
                        CoveragePercent = reader.GetDouble(8),
                        AffectedUrlsJson = urlsJson,
                        Recommendation = reader.IsDBNull(10) ? "" : reader.GetString(10),
                        EvidenceSnippet = reader.IsDBNull(11) ? "" : reader.GetString(11),
                        AffectedUrls = urls
                    });
                }
                return results;
            });
        }

        /// <summary>
        /// Issues of a session as work items, ordered by priority, then impact, then affected
        /// count, all descending.
        /// </summary>
        public static async Task<List<IssueTaskItem>> GetIssueTasksForSessionAsync(int sessionId)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                var results = new List<IssueTaskItem>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, session_id, issue_code, issue_name, category, severity,
                           impact, priority, affected_count, coverage_percent, affected_urls_json,
                           recommendation, status, assigned_to, implementation_area,
                           why_it_matters, verification_rule, notes, verification_evidence, updated_at
                    FROM audit_issues
                    WHERE session_id = @sessId
                    ORDER BY priority DESC, impact DESC, affected_count DESC;
                ";
                cmd.Parameters.AddWithValue("@sessId", sessionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string urlsJson = reader.IsDBNull(10) ? "[]" : reader.GetString(10);
                    List<string> urls;
                    try
                    {
                        urls = JsonSerializer.Deserialize<List<string>>(urlsJson) ?? new List<string>();
                    }
                    catch
                    {
                        urls = new List<string>();
                    }

                    // updated_at defaults to '' for rows never touched, which TryParse rejects, so
                    // those rows get a null UpdatedAt instead of an exception.
                    DateTime? updatedAt = null;
                    if (!reader.IsDBNull(19) && DateTime.TryParse(reader.GetString(19), out var dt))
                        updatedAt = dt;

                    results.Add(new IssueTaskItem
                    {
                        Id = reader.GetInt32(0),
                        SessionId = reader.GetInt32(1),
                        IssueCode = reader.IsDBNull(2) ? "" : reader.GetString(2),
                        IssueName = reader.GetString(3),
                        Category = reader.GetString(4),
                        Severity = reader.GetString(5),
                        Impact = reader.GetInt32(6),
                        Priority = reader.GetInt32(7),
                        AffectedCount = reader.GetInt32(8),
                        CoveragePercent = reader.GetDouble(9),
                        AffectedUrls = urls,
                        Recommendation = reader.IsDBNull(11) ? "" : reader.GetString(11),
                        Status = reader.IsDBNull(12) ? "New" : reader.GetString(12),
                        AssignedTo = reader.IsDBNull(13) ? "Unassigned" : reader.GetString(13),
                        ImplementationArea = reader.IsDBNull(14) ? "Frontend" : reader.GetString(14),
                        WhyItMatters = reader.IsDBNull(15) ? "" : reader.GetString(15),
                        VerificationRule = reader.IsDBNull(16) ? "" : reader.GetString(16),
                        Notes = reader.IsDBNull(17) ? "" : reader.GetString(17),
                        VerificationEvidence = reader.IsDBNull(18) ? "" : reader.GetString(18),
                        UpdatedAt = updatedAt
                    });
                }
                return results;
            });
        }

        /// <summary>
        /// Issue tasks of the newest session overall, or of the newest session of one project when
        /// an id is given. The newest session can be an "In Progress" placeholder with no issues,
        /// which gives an empty list.
        /// </summary>
        public static async Task<List<IssueTaskItem>> GetLatestSessionIssueTasksAsync(int? projectId = null)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                if (projectId.HasValue)
                {
                    cmd.CommandText = "SELECT id FROM crawl_sessions WHERE project_id = @projId ORDER BY id DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("@projId", projectId.Value);
                }
                else
                {
                    cmd.CommandText = "SELECT id FROM crawl_sessions ORDER BY id DESC LIMIT 1;";
                }
                var result = cmd.ExecuteScalar();
                // No session at all gives an empty list rather than an error.
                if (result == null || result is DBNull)
                {
                    return new List<IssueTaskItem>();
                }
                int sessionId = Convert.ToInt32(result);
                // Waits synchronously on the nested async read, so this worker thread stays
                // blocked until that read, with its own connection, is done.
                return GetIssueTasksForSessionAsync(sessionId).GetAwaiter().GetResult();
            });
        }

        /// <summary>
        /// Saves the editable task fields of one issue and stamps updated_at with the current UTC
        /// time. An id with no row changes nothing and raises no error.
        /// </summary>
        public static async Task UpdateIssueTaskAsync(int issueId, string status, string assignedTo, string notes, string verificationEvidence = "")
        {
            await InitializeAsync();
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Evidence is replaced only by a non-empty value, so "" or null keeps what was
                // stored; notes are always replaced, so "" clears them.
                cmd.CommandText = @"
                    UPDATE audit_issues SET
                        status = @status,
                        assigned_to = @assigned,
                        notes = @notes,
                        verification_evidence = CASE WHEN @vevidence != '' THEN @vevidence ELSE verification_evidence END,
                        updated_at = @updated
                    WHERE id = @id;
                ";
                cmd.Parameters.AddWithValue("@id", issueId);
                cmd.Parameters.AddWithValue("@status", status ?? "New");
                cmd.Parameters.AddWithValue("@assigned", assignedTo ?? "Unassigned");
                cmd.Parameters.AddWithValue("@notes", notes ?? "");
                cmd.Parameters.AddWithValue("@vevidence", verificationEvidence ?? "");
                cmd.Parameters.AddWithValue("@updated", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
            });
        }

        /// <summary>
        /// Rebuilds the pages of a session from their stored JSON, in insertion order.
        /// </summary>
        public static async Task<List<SiteAuditResult>> GetPagesForSessionAsync(int sessionId)
        {
            await InitializeAsync();
            return await Task.Run(() =>
            {
                var results = new List<SiteAuditResult>();
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT full_data_json
                    FROM crawl_pages
                    WHERE session_id = @sessId
                    ORDER BY id ASC;
                ";
                cmd.Parameters.AddWithValue("@sessId", sessionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // A NULL or unreadable JSON row is skipped silently, so the list can be
                    // shorter than the number of stored rows.
                    if (!reader.IsDBNull(0))
                    {
                        try
                        {
                            var item = JsonSerializer.Deserialize<SiteAuditResult>(reader.GetString(0));
                            if (item != null) results.Add(item);
                        }
                        catch { }
                    }
                }
                return results;
            });
        }

        /// <summary>
        /// Makes an upper-case code from a name. Example: "Missing H1 tag!" becomes
        /// "MISSING_H1_TAG", since each run of other characters becomes one underscore and the ends
        /// are trimmed.
        /// </summary>
        private static string GenerateIssueCode(string issueName)
        {
            string code = System.Text.RegularExpressions.Regex.Replace(issueName.ToUpperInvariant(), @"[^A-Z0-9]+", "_").Trim('_');
            // Cut after trimming, so the code can end in an underscore. Example: "Missing meta
            // description on page" gives "MISSING_META_DESCRIPTION_ON_PAGE", cut to
            // "MISSING_META_DESCRIPTION", exactly 24 characters.
            if (code.Length > 24) code = code.Substring(0, 24);
            return code;
        }

        /// <summary>
        /// Picks a category from words in the name; the first group that matches wins, in the order
        /// written. Example: "Meta image missing" is "On-Page SEO", since "meta" is tested before
        /// "image", and "Internal link returns 404" is "Technical SEO", since "404" is tested
        /// before "link".
        /// </summary>
        private static string CategorizeIssue(string name)
        {
            string lower = name.ToLowerInvariant();
            if (lower.Contains("title") || lower.Contains("meta") || lower.Contains("h1") || lower.Contains("heading") || lower.Contains("canonical"))
                return "On-Page SEO";
            if (lower.Contains("https") || lower.Contains("redirect") || lower.Contains("compression") || lower.Contains("render-blocking") || lower.Contains("hsts") || lower.Contains("csp") || lower.Contains("security") || lower.Contains("404") || lower.Contains("500") || lower.Contains("status"))
                return "Technical SEO";
            if (lower.Contains("thin") || lower.Contains("content") || lower.Contains("word") || lower.Contains("ratio"))
                return "Content Quality";
            if (lower.Contains("image") || lower.Contains("alt") || lower.Contains("webp"))
                return "Media & Images";
            if (lower.Contains("schema") || lower.Contains("json-ld") || lower.Contains("structured"))
                return "Structured Data";
            if (lower.Contains("link") || lower.Contains("orphan") || lower.Contains("sitemap"))
                return "Links & Indexability";
            return "General";
        }

        /// <summary>
        /// Maps severity to an impact number by exact, case-sensitive text: "Critical" 90,
        /// "Warning" 65, "Notice" 35, and anything else, such as "critical" or "OK", 10.
        /// </summary>
        private static int CalculateImpact(string severity)
        {
            return severity switch 
            {
                "Critical" => 90,
                "Warning" => 65,
                "Notice" => 35,
                _ => 10
            };
        }

        /// <summary>
        /// Returns the advice for the first phrase found in the lowercased name, in the order
        /// written, and a generic line when none matches.
        /// </summary>
        private static string GenerateRecommendation(string issue)
        {
            string lower = issue.ToLowerInvariant();
            if (lower.Contains("missing title")) return "Add a unique, descriptive <title> tag between 35 and 65 characters.";
            if (lower.Contains("missing h1")) return "Ensure the main content begins with a single, clear <h1> heading.";
            if (lower.Contains("missing meta description")) return "Add a compelling meta description between 70 and 160 characters.";
            if (lower.Contains("not using https")) return "Enforce HTTPS with an SSL certificate and 301 redirects.";
            if (lower.Contains("broken internal link")) return "Update or remove dead 404 links from your templates and menus.";
            if (lower.Contains("missing canonical")) return "Add self-referential <link rel=\"canonical\"> tags to avoid duplicate indexing.";
            if (lower.Contains("thin content")) return "Expand main editorial body content to over 300 words.";
            if (lower.Contains("alt text")) return "Provide descriptive alt attributes on all non-decorative <img> elements.";
            if (lower.Contains("orphan")) return "Link this URL from your navigation menu, footer, or parent blog category.";
            return "Review and resolve this issue according to search engine best practices.";
        }

        /// <summary>
        /// Replaces the cached gsc rows for one site and date range: the old rows are deleted and
        /// the new ones inserted in one transaction. On failure the rollback keeps the old rows,
        /// and the error goes no further.
        /// </summary>
        public static async Task SaveGscSearchDataAsync(string siteUrl, string dateRange, List<GscSearchRow> rows)
        {
            await InitializeAsync().ConfigureAwait(false);
            // An empty site or an empty list returns without deleting anything, so a fetch that
            // brought back no rows leaves the previous cache in place.
            if (string.IsNullOrWhiteSpace(siteUrl) || rows == null || rows.Count == 0) return;

            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var tran = conn.BeginTransaction();
                try
                {
                    // Microsoft.Data.Sqlite accepts $ as a parameter prefix as well as @. The date
                    // range is an opaque key, matched as exact text.
                    using (var delCmd = conn.CreateCommand())
                    {
                        delCmd.Transaction = tran;
                        delCmd.CommandText = "DELETE FROM gsc_cached_queries WHERE site_url = $site AND date_range = $dr;";
                        delCmd.Parameters.AddWithValue("$site", siteUrl);
                        delCmd.Parameters.AddWithValue("$dr", dateRange);
                        delCmd.ExecuteNonQuery();
                    }

                    // One timestamp for the whole batch, so every row of a refresh carries the
                    // same cached_at.
                    string now = DateTime.UtcNow.ToString("o");
                    foreach (var r in rows)
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = tran;
                        cmd.CommandText = @"
                            INSERT INTO gsc_cached_queries (site_url, date_range, query, page_url, clicks, impressions, ctr, position, cached_at)
                            VALUES ($site, $dr, $q, $p, $cl, $im, $ctr, $pos, $now);";
                        cmd.Parameters.AddWithValue("$site", siteUrl);
                        cmd.Parameters.AddWithValue("$dr", dateRange);
                        cmd.Parameters.AddWithValue("$q", r.Query ?? "");
                        cmd.Parameters.AddWithValue("$p", r.Page ?? "");
                        cmd.Parameters.AddWithValue("$cl", r.Clicks);
                        cmd.Parameters.AddWithValue("$im", r.Impressions);
                        cmd.Parameters.AddWithValue("$ctr", r.Ctr);
                        cmd.Parameters.AddWithValue("$pos", r.Position);
                        cmd.Parameters.AddWithValue("$now", now);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch
                {
                    tran.Rollback();
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the cached gsc rows for one site and date range, most clicks first, then most
        /// impressions. A blank site gives an empty list without a query.
        /// </summary>
        public static async Task<List<GscSearchRow>> GetCachedGscDataAsync(string siteUrl, string dateRange)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<GscSearchRow>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;

            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT query, page_url, clicks, impressions, ctr, position
                    FROM gsc_cached_queries
                    WHERE site_url = $site AND date_range = $dr
                    ORDER BY clicks DESC, impressions DESC;";
                cmd.Parameters.AddWithValue("$site", siteUrl);
                cmd.Parameters.AddWithValue("$dr", dateRange);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new GscSearchRow
                    {
                        Query = reader.IsDBNull(0) ? "" : reader.GetString(0),
                        Page = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Clicks = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        Impressions = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                        Ctr = reader.IsDBNull(4) ? 0.0 : reader.GetDouble(4),
                        Position = reader.IsDBNull(5) ? 0.0 : reader.GetDouble(5)
                    });
                }
                return results;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces the cached daily figures for one site and date range in one transaction, the
        /// same way as SaveGscSearchDataAsync. An empty site or list leaves the cache as it is.
        /// </summary>
        public static async Task SaveGscDailyDataAsync(string siteUrl, string dateRange, List<GscDailyMetric> dailyList)
        {
            await InitializeAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(siteUrl) || dailyList == null || dailyList.Count == 0) return;

            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var tran = conn.BeginTransaction();
                try
                {
                    using (var delCmd = conn.CreateCommand())
                    {
                        delCmd.Transaction = tran;
                        delCmd.CommandText = "DELETE FROM gsc_cached_daily WHERE site_url = $site AND date_range = $dr;";
                        delCmd.Parameters.AddWithValue("$site", siteUrl);
                        delCmd.Parameters.AddWithValue("$dr", dateRange);
                        delCmd.ExecuteNonQuery();
                    }

                    string now = DateTime.UtcNow.ToString("o");
                    foreach (var d in dailyList)
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = tran;
                        cmd.CommandText = @"
                            INSERT INTO gsc_cached_daily (site_url, date_range, metric_date, clicks, impressions, ctr, position, cached_at)
                            VALUES ($site, $dr, $mdate, $cl, $im, $ctr, $pos, $now);";
                        cmd.Parameters.AddWithValue("$site", siteUrl);
                        cmd.Parameters.AddWithValue("$dr", dateRange);
                        // Dates are stored as "yyyy-MM-dd" text, so sorting the text in
                        // GetCachedGscDailyDataAsync gives date order.
                        cmd.Parameters.AddWithValue("$mdate", d.Date.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("$cl", d.Clicks);
                        cmd.Parameters.AddWithValue("$im", d.Impressions);
                        cmd.Parameters.AddWithValue("$ctr", d.Ctr);
                        cmd.Parameters.AddWithValue("$pos", d.Position);
                        cmd.Parameters.AddWithValue("$now", now);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch (Exception)
                {
                    tran.Rollback();
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the cached daily figures in date order. A blank site gives an empty list.
        /// </summary>
        public static async Task<List<GscDailyMetric>> GetCachedGscDailyDataAsync(string siteUrl, string dateRange)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<GscDailyMetric>();
            if (string.IsNullOrWhiteSpace(siteUrl)) return results;

            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT metric_date, clicks, impressions, ctr, position
                    FROM gsc_cached_daily
                    WHERE site_url = $site AND date_range = $dr
                    ORDER BY metric_date ASC;";
                cmd.Parameters.AddWithValue("$site", siteUrl);
                cmd.Parameters.AddWithValue("$dr", dateRange);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string dateStr = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    // A date that fails to parse leaves DateTime.MinValue in Date, while
                    // DateString keeps the stored text.
                    DateTime.TryParse(dateStr, out DateTime parsedDate);
                    results.Add(new GscDailyMetric
                    {
                        Date = parsedDate,
                        DateString = dateStr,
                        Clicks = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                        Impressions = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                        Ctr = reader.IsDBNull(3) ? 0.0 : reader.GetDouble(3),
                        Position = reader.IsDBNull(4) ? 0.0 : reader.GetDouble(4)
                    });
                }
                return results;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores the verification state of one project in the columns that only EnsureColumnExists
        /// adds. A null method becomes "MetaTag" and a null token "".
        /// </summary>
        public static async Task UpdateProjectVerificationAsync(int projectId, bool isVerified, string method, string token)
        {
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    UPDATE projects 
                    SET is_verified = $v, verification_method = $m, verification_token = $t 
                    WHERE id = $id;";
                cmd.Parameters.AddWithValue("$v", isVerified ? 1 : 0);
                cmd.Parameters.AddWithValue("$m", method ?? "MetaTag");
                cmd.Parameters.AddWithValue("$t", token ?? "");
                cmd.Parameters.AddWithValue("$id", projectId);
                cmd.ExecuteNonQuery();
            }).ConfigureAwait(false);
        }

        public static async Task SaveInternalLinksAsync(int sessionId, List<InternalLinkItem> links)
        {
            // Checked before InitializeAsync, so an empty list touches nothing.
            if (links == null || links.Count == 0) return;
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var tran = conn.BeginTransaction();
                try
                {
                    // Appends links for a session without removing rows already stored for it, so
                    // links written by SaveCrawlSessionAsync stay alongside these. One prepared
                    // insert is reused for every link, and a failure rolls back the whole batch
                    // without reaching the caller.
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = @"
                        INSERT INTO crawl_internal_links 
                        (session_id, source_url, target_url, anchor_text, is_internal, is_follow, is_nofollow, is_sponsored, is_ugc, is_broken, status_code, click_depth)
                        VALUES ($sid, $src, $tgt, $anc, $int, $fol, $nof, $spo, $ugc, $brk, $st, $cd);";

                    var pSid = cmd.Parameters.Add("$sid", SqliteType.Integer);
                    var pSrc = cmd.Parameters.Add("$src", SqliteType.Text);
                    var pTgt = cmd.Parameters.Add("$tgt", SqliteType.Text);
                    var pAnc = cmd.Parameters.Add("$anc", SqliteType.Text);
                    var pInt = cmd.Parameters.Add("$int", SqliteType.Integer);
                    var pFol = cmd.Parameters.Add("$fol", SqliteType.Integer);
                    var pNof = cmd.Parameters.Add("$nof", SqliteType.Integer);
                    var pSpo = cmd.Parameters.Add("$spo", SqliteType.Integer);
                    var pUgc = cmd.Parameters.Add("$ugc", SqliteType.Integer);
                    var pBrk = cmd.Parameters.Add("$brk", SqliteType.Integer);
                    var pSt = cmd.Parameters.Add("$st", SqliteType.Integer);
                    var pCd = cmd.Parameters.Add("$cd", SqliteType.Integer);

                    foreach (var l in links)
                    {
                        pSid.Value = sessionId;
                        pSrc.Value = l.SourceUrl ?? "";
                        pTgt.Value = l.TargetUrl ?? "";
                        pAnc.Value = l.AnchorText ?? "";
                        pInt.Value = l.IsInternal ? 1 : 0;
                        pFol.Value = l.IsFollow ? 1 : 0;
                        pNof.Value = l.IsNofollow ? 1 : 0;
                        pSpo.Value = l.IsSponsored ? 1 : 0;
                        pUgc.Value = l.IsUgc ? 1 : 0;
                        pBrk.Value = l.IsBroken ? 1 : 0;
                        pSt.Value = l.StatusCode;
                        pCd.Value = l.ClickDepth;
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch { tran.Rollback(); }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Links of a session in insertion order. A flag column reads true only when it holds
        /// exactly 1.
        /// </summary>
        public static async Task<List<InternalLinkItem>> GetInternalLinksForSessionAsync(int sessionId)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<InternalLinkItem>();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, source_url, target_url, anchor_text, is_internal, is_follow, is_nofollow, is_sponsored, is_ugc, is_broken, status_code, click_depth
                    FROM crawl_internal_links
                    WHERE session_id = $sid
                    ORDER BY id ASC;";
                cmd.Parameters.AddWithValue("$sid", sessionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new InternalLinkItem
                    {
                        Id = reader.GetInt32(0),
                        SourceUrl = reader.GetString(1),
                        TargetUrl = reader.GetString(2),
                        AnchorText = reader.GetString(3),
                        IsInternal = reader.GetInt32(4) == 1,
                        IsFollow = reader.GetInt32(5) == 1,
                        IsNofollow = reader.GetInt32(6) == 1,
                        IsSponsored = reader.GetInt32(7) == 1,
                        IsUgc = reader.GetInt32(8) == 1,
                        IsBroken = reader.GetInt32(9) == 1,
                        StatusCode = reader.GetInt32(10),
                        ClickDepth = reader.GetInt32(11)
                    });
                }
                return results;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends image rows for a session in one transaction, reusing one prepared insert. An
        /// empty list returns before anything is opened; a failure rolls back the batch and goes no
        /// further.
        /// </summary>
        public static async Task SaveImageAssetsAsync(int sessionId, List<ImageSeoItem> images)
        {
            if (images == null || images.Count == 0) return;
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var tran = conn.BeginTransaction();
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = @"
                        INSERT INTO crawl_images
                        (session_id, page_url, image_url, alt, width, height, format, file_size_bytes, loading)
                        VALUES ($sid, $purl, $iurl, $alt, $w, $h, $fmt, $sz, $ld);";
                    var pSid = cmd.Parameters.Add("$sid", SqliteType.Integer);
                    var pUrl = cmd.Parameters.Add("$purl", SqliteType.Text);
                    var pImg = cmd.Parameters.Add("$iurl", SqliteType.Text);
                    var pAlt = cmd.Parameters.Add("$alt", SqliteType.Text);
                    var pW = cmd.Parameters.Add("$w", SqliteType.Integer);
                    var pH = cmd.Parameters.Add("$h", SqliteType.Integer);
                    var pFmt = cmd.Parameters.Add("$fmt", SqliteType.Text);
                    var pSz = cmd.Parameters.Add("$sz", SqliteType.Integer);
                    var pLd = cmd.Parameters.Add("$ld", SqliteType.Text);

                    foreach (var img in images)
                    {
                        pSid.Value = sessionId;
                        pUrl.Value = img.PageUrl ?? "";
                        pImg.Value = img.ImageUrl ?? "";
                        pAlt.Value = img.Alt ?? "";
                        pW.Value = img.Width;
                        pH.Value = img.Height;
                        pFmt.Value = img.Format ?? "JPG";
                        pSz.Value = img.FileSizeBytes;
                        pLd.Value = img.Loading ?? "eager";
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch { tran.Rollback(); }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Image rows of a session in insertion order. File size is read as a 64-bit integer.
        /// </summary>
        public static async Task<List<ImageSeoItem>> GetImageAssetsForSessionAsync(int sessionId)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<ImageSeoItem>();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, page_url, image_url, alt, width, height, format, file_size_bytes, loading
                    FROM crawl_images
                    WHERE session_id = $sid
                    ORDER BY id ASC;";
                cmd.Parameters.AddWithValue("$sid", sessionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new ImageSeoItem
                    {
                        Id = reader.GetInt32(0),
                        PageUrl = reader.GetString(1),
                        ImageUrl = reader.GetString(2),
                        Alt = reader.GetString(3),
                        Width = reader.GetInt32(4),
                        Height = reader.GetInt32(5),
                        Format = reader.GetString(6),
                        FileSizeBytes = reader.GetInt64(7),
                        Loading = reader.GetString(8)
                    });
                }
                return results;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends schema rows for a session in one transaction, with validation messages joined by
        /// " | ". An empty list returns early; a failure rolls back the whole batch and is
        /// swallowed.
        /// </summary>
        public static async Task SaveSchemasAsync(int sessionId, List<SchemaItem> schemas)
        {
            if (schemas == null || schemas.Count == 0) return;
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var tran = conn.BeginTransaction();
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = @"
                        INSERT INTO crawl_schemas
                        (session_id, page_url, schema_format, schema_type, is_valid, raw_json, validation_errors)
                        VALUES ($sid, $purl, $fmt, $typ, $val, $raw, $err);";
                    var pSid = cmd.Parameters.Add("$sid", SqliteType.Integer);
                    var pPurl = cmd.Parameters.Add("$purl", SqliteType.Text);
                    var pFmt = cmd.Parameters.Add("$fmt", SqliteType.Text);
                    var pTyp = cmd.Parameters.Add("$typ", SqliteType.Text);
                    var pVal = cmd.Parameters.Add("$val", SqliteType.Integer);
                    var pRaw = cmd.Parameters.Add("$raw", SqliteType.Text);
                    var pErr = cmd.Parameters.Add("$err", SqliteType.Text);

                    foreach (var s in schemas)
                    {
                        pSid.Value = sessionId;
                        pPurl.Value = s.PageUrl ?? "";
                        pFmt.Value = s.SchemaFormat ?? "JSON-LD";
                        pTyp.Value = s.SchemaType ?? "Generic";
                        pVal.Value = s.IsValid ? 1 : 0;
                        pRaw.Value = s.RawJson ?? "";
                        pErr.Value = string.Join(" | ", s.ValidationErrors);
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch { tran.Rollback(); }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Schema rows of a session in insertion order.
        /// </summary>
        public static async Task<List<SchemaItem>> GetSchemasForSessionAsync(int sessionId)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<SchemaItem>();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, page_url, schema_format, schema_type, is_valid, raw_json, validation_errors
                    FROM crawl_schemas
                    WHERE session_id = $sid
                    ORDER BY id ASC;";
                cmd.Parameters.AddWithValue("$sid", sessionId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var item = new SchemaItem
                    {
                        Id = reader.GetInt32(0),
                        PageUrl = reader.GetString(1),
                        SchemaFormat = reader.GetString(2),
                        SchemaType = reader.GetString(3),
                        IsValid = reader.GetInt32(4) == 1,
                        RawJson = reader.GetString(5)
                    };
                    // The joined messages are split on " | "; empty pieces are dropped, so an
                    // empty or blank column leaves the list empty.
                    string errs = reader.GetString(6);
                    if (!string.IsNullOrWhiteSpace(errs))
                    {
                        item.ValidationErrors.AddRange(errs.Split(" | ", StringSplitOptions.RemoveEmptyEntries));
                    }
                    results.Add(item);
                }
                return results;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps one robots.txt text per host. INSERT OR REPLACE on the host key overwrites the
        /// earlier text and its fetch time.
        /// </summary>
        public static async Task SaveCachedRobotsAsync(string host, string content)
        {
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO robots_cache (host, content, fetched_at)
                    VALUES ($h, $c, $f);";
                // The host is lowercased on both save and read, so "Example.com" and "example.com"
                // share one row.
                cmd.Parameters.AddWithValue("$h", host.ToLowerInvariant());
                cmd.Parameters.AddWithValue("$c", content ?? "");
                cmd.Parameters.AddWithValue("$f", DateTime.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the cached text for a host, or "" when there is no row.
        /// </summary>
        public static async Task<string> GetCachedRobotsAsync(string host)
        {
            await InitializeAsync().ConfigureAwait(false);
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT content FROM robots_cache WHERE host = $h LIMIT 1;";
                cmd.Parameters.AddWithValue("$h", host.ToLowerInvariant());
                var val = cmd.ExecuteScalar();
                // An empty stored text and a missing row both come back as "".
                return val?.ToString() ?? "";
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts a tracked keyword and returns its new id, read through last_insert_rowid() in
        /// the same command.
        /// </summary>
        public static async Task<int> AddRankKeywordAsync(RankKeywordItem item)
        {
            await InitializeAsync().ConfigureAwait(false);
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    INSERT INTO rank_tracked_keywords 
                    (project_id, keyword, search_engine, country, target_domain, target_url, current_position, previous_position, checked_at, serp_source)
                    VALUES ($pid, $kw, $se, $c, $td, $tu, $cp, $pp, $ca, $ss);
                    SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("$pid", item.ProjectId);
                cmd.Parameters.AddWithValue("$kw", item.Keyword);
                cmd.Parameters.AddWithValue("$se", item.SearchEngine);
                cmd.Parameters.AddWithValue("$c", item.Country);
                cmd.Parameters.AddWithValue("$td", item.TargetDomain);
                cmd.Parameters.AddWithValue("$tu", item.TargetUrl);
                cmd.Parameters.AddWithValue("$cp", item.CurrentPosition);
                cmd.Parameters.AddWithValue("$pp", item.PreviousPosition);
                cmd.Parameters.AddWithValue("$ca", item.CheckedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$ss", item.SerpSource);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Keywords of a project, newest first by id.
        /// </summary>
        public static async Task<List<RankKeywordItem>> GetRankKeywordsForProjectAsync(int projectId)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<RankKeywordItem>();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT id, project_id, keyword, search_engine, country, target_domain, target_url, current_position, previous_position, checked_at, serp_source
                    FROM rank_tracked_keywords
                    WHERE project_id = $pid
                    ORDER BY id DESC;";
                cmd.Parameters.AddWithValue("$pid", projectId);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new RankKeywordItem
                    {
                        Id = reader.GetInt32(0),
                        ProjectId = reader.GetInt32(1),
                        Keyword = reader.GetString(2),
                        SearchEngine = reader.GetString(3),
                        Country = reader.GetString(4),
                        TargetDomain = reader.GetString(5),
                        TargetUrl = reader.GetString(6),
                        CurrentPosition = reader.GetInt32(7),
                        PreviousPosition = reader.GetInt32(8),
                        CheckedAt = DateTime.Parse(reader.GetString(9)),
                        SerpSource = reader.GetString(10)
                    });
                }
                return results;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Records a new rank and keeps the old one as the previous rank.
        /// </summary>
        public static async Task UpdateRankKeywordPositionAsync(int keywordId, int newPosition)
        {
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // SQLite computes every SET value from the row as it was before the update, so
                // previous_position takes the old current_position. Example: current 7, new 4
                // gives previous 7, current 4.
                cmd.CommandText = @"
                    UPDATE rank_tracked_keywords
                    SET previous_position = current_position, current_position = $cp, checked_at = $ca
                    WHERE id = $id;";
                cmd.Parameters.AddWithValue("$cp", newPosition);
                cmd.Parameters.AddWithValue("$ca", DateTime.UtcNow.ToString("O"));
                cmd.Parameters.AddWithValue("$id", keywordId);
                cmd.ExecuteNonQuery();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes one keyword by id; an unknown id changes nothing.
        /// </summary>
        public static async Task DeleteRankKeywordAsync(int keywordId)
        {
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM rank_tracked_keywords WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", keywordId);
                cmd.ExecuteNonQuery();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps one JSON text per site and data type; INSERT OR REPLACE on that pair of keys
        /// leaves only the latest text.
        /// </summary>
        public static async Task SaveBingDataAsync(string siteUrl, string dataType, string json)
        {
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    INSERT OR REPLACE INTO bing_cache (site_url, data_type, json_data, cached_at)
                    VALUES ($s, $dt, $j, $ca);";
                cmd.Parameters.AddWithValue("$s", siteUrl);
                cmd.Parameters.AddWithValue("$dt", dataType);
                cmd.Parameters.AddWithValue("$j", json);
                cmd.Parameters.AddWithValue("$ca", DateTime.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the cached JSON for the pair, or "" when nothing is stored.
        /// </summary>
        public static async Task<string> GetCachedBingDataAsync(string siteUrl, string dataType)
        {
            await InitializeAsync().ConfigureAwait(false);
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT json_data FROM bing_cache WHERE site_url = $s AND data_type = $dt LIMIT 1;";
                cmd.Parameters.AddWithValue("$s", siteUrl);
                cmd.Parameters.AddWithValue("$dt", dataType);
                var val = cmd.ExecuteScalar();
                return val?.ToString() ?? "";
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends backlinks for a site in one transaction, without checking for rows already
        /// stored, so saving the same link twice leaves two rows. An empty list returns early; a
        /// failure rolls back the batch and is swallowed.
        /// </summary>
        public static async Task SaveBingBacklinksAsync(string siteUrl, List<BingBacklinkRecord> backlinks)
        {
            if (backlinks == null || backlinks.Count == 0) return;
            await InitializeAsync().ConfigureAwait(false);
            await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var tran = conn.BeginTransaction();
                try
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = @"
                        INSERT INTO bing_backlinks (site_url, source_url, target_url, anchor, is_follow, first_seen)
                        VALUES ($s, $src, $tgt, $anc, $fol, $fs);";
                    var pSite = cmd.Parameters.Add("$s", SqliteType.Text);
                    var pSrc = cmd.Parameters.Add("$src", SqliteType.Text);
                    var pTgt = cmd.Parameters.Add("$tgt", SqliteType.Text);
                    var pAnc = cmd.Parameters.Add("$anc", SqliteType.Text);
                    var pFol = cmd.Parameters.Add("$fol", SqliteType.Integer);
                    var pFs = cmd.Parameters.Add("$fs", SqliteType.Text);

                    foreach (var l in backlinks)
                    {
                        pSite.Value = siteUrl;
                        pSrc.Value = l.SourceUrl;
                        pTgt.Value = l.TargetUrl;
                        pAnc.Value = l.Anchor;
                        pFol.Value = l.IsFollow ? 1 : 0;
                        pFs.Value = l.FirstSeen.ToString("O");
                        cmd.ExecuteNonQuery();
                    }
                    tran.Commit();
                }
                catch { tran.Rollback(); }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns at most the 200 most recently inserted backlinks of a site, newest first.
        /// </summary>
        public static async Task<List<BingBacklinkRecord>> GetCachedBingBacklinksAsync(string siteUrl)
        {
            await InitializeAsync().ConfigureAwait(false);
            var results = new List<BingBacklinkRecord>();
            return await Task.Run(() =>
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                    SELECT source_url, target_url, anchor, is_follow, first_seen
                    FROM bing_backlinks
                    WHERE site_url = $s
                    ORDER BY id DESC LIMIT 200;";
                cmd.Parameters.AddWithValue("$s", siteUrl);

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(new BingBacklinkRecord
                    {
                        SourceUrl = reader.GetString(0),
                        TargetUrl = reader.GetString(1),
                        Anchor = reader.GetString(2),
                        IsFollow = reader.GetInt32(3) == 1,
                        FirstSeen = DateTime.Parse(reader.GetString(4))
                    });
                }
                return results;
            }).ConfigureAwait(false);
        }
    }
}
