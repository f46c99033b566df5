/*
 * Builds and queries a full-text index of one library folder, held in a SQLite FTS5 database under
 * the user's local application data. RebuildAsync closes any earlier index and deletes its
 * database file. It then creates a fresh fts5 table and gathers files, either from a supplied list
 * or by walking the folder with CollectLibraryFiles. Each file's extracted text, sibling
 * transcript or bare title is inserted in one transaction while progress is reported. Only after
 * commit is the connection published to _connection, which Search, SearchForRag and
 * TryGetIndexedContent read under _gate; before that they return empty results or null. ToFtsQuery
 * turns free text into a MATCH expression, and BuildRagPassageBody trims long content to windows
 * around the query's terms.
 */
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace LegacyConverter.App.Services;
/// <summary>
/// Progress report for scanning and indexing; Percent is null in scanning reports except the final
/// one, and 0 to 100 in indexing reports.
/// </summary>
internal sealed record LibraryLoadProgress(string Phase, string Detail, double? Percent, string? ActivityLine);

/// <summary>
/// SQLite FTS5 index of existing library folder files. Lives in AppData, not inside the library folder.
/// </summary>
internal sealed class LibraryIndexService : IDisposable
{
    /// <summary>
    /// Guards both connection fields; every query runs inside this lock, so concurrent searches run
    /// one at a time and never overlap a dispose.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The committed, searchable index; null until the first rebuild commits and again from the
    /// start of each rebuild.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Connection of a rebuild still in progress, held only so DisposeConnection can close it if
    /// the rebuild throws or is cancelled.
    /// </summary>
    private SqliteConnection? _building;

    /// <summary>
    /// Set by RebuildAsync from sqlite_version() each time it runs.
    /// </summary>
    public string? SqliteVersion { get; private set; }
    /// <summary>
    /// Number of files handed to the insert loop in the last rebuild.
    /// </summary>
    public int DocumentCount { get; private set; }
    /// <summary>
    /// Files whose content came from extracted text or a transcript rather than falling back to the
    /// title alone.
    /// </summary>
    public int IndexedCount { get; private set; }

    /// <summary>
    /// Normalises the root before hashing (full path, trailing slashes removed, lower-cased), so
    /// "C:\Lib\" and "c:\lib" map to the same SHA-1-named file; it also creates the indexes folder
    /// as a side effect.
    /// </summary>
    public static string GetIndexDbPath(string libraryRoot)
    {
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(libraryRoot).TrimEnd('\\', '/').ToLowerInvariant()))).ToLowerInvariant();
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LegacyFileConverter", "ConversionLibrary", "indexes");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, hash + ".sqlite");
    }

    /// <summary>
    /// Overload that always scans the folder itself.
    /// </summary>
    public Task RebuildAsync(string libraryRoot, IProgress<LibraryLoadProgress>? progress = null, CancellationToken ct = default)
        => RebuildAsync(libraryRoot, precollectedFiles: null, progress, ct);

    public async Task RebuildAsync(
        string libraryRoot,
        IReadOnlyList<LibraryIndexDocument>? precollectedFiles,
        IProgress<LibraryLoadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Closes the current index before its file is deleted, so searches return nothing until
        // the new index commits.
        DisposeConnection();
        var root = Path.GetFullPath(libraryRoot);
        var dbPath = GetIndexDbPath(root);

        // The work runs on the thread pool; ct passed to Task.Run only prevents a start, and later
        // cancellation comes from the ThrowIfCancellationRequested checks inside.
        await Task.Run(() =>
        {
            progress?.Report(new LibraryLoadProgress("Preparing index", "Opening local search database…", 0, null));

            // A failed delete is ignored here; the CREATE of docs_fts below has no IF NOT EXISTS,
            // so it then throws on the table left in the old file.
            try
            {
                if (File.Exists(dbPath))
                    File.Delete(dbPath);
            }
            catch
            {
            }

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                // A pooled connection would keep the deleted database alive and reopen it here.
                Pooling = false
            };

            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // The connection is published only once the index is committed, so a Search during a
            // rebuild finds no index instead of a partial one; until then DisposeConnection still
            // closes it if the rebuild fails or is cancelled.
            lock (_gate)
                _building = connection;

            // Recorded only for display through SqliteVersion.
            using (var versionQuery = connection.CreateCommand())
            {
                versionQuery.CommandText = "SELECT sqlite_version();";
                SqliteVersion = Convert.ToString(versionQuery.ExecuteScalar());
            }

            // Creating and dropping a throwaway fts5 table throws early, before the real schema
            // exists, if the loaded SQLite has no FTS5 module.
            using (var probe = connection.CreateCommand())
            {
                probe.CommandText = "CREATE VIRTUAL TABLE IF NOT EXISTS _fts5_probe USING fts5(x); DROP TABLE _fts5_probe;";
                probe.ExecuteNonQuery();
            }

            // Only title and content are tokenised; UNINDEXED columns are stored and returned but
            // not searchable. Content is column 4, the index the snippet() calls use; porter
            // stemming lets "running" match "run".
            using (var create = connection.CreateCommand())
            {
                create.CommandText = """
                PRAGMA journal_mode=WAL;
                CREATE VIRTUAL TABLE docs_fts USING fts5(
                  relative_path UNINDEXED,
                  absolute_path UNINDEXED,
                  title,
                  extension UNINDEXED,
                  content,
                  tokenize = 'porter unicode61'
                );
                """;
                create.ExecuteNonQuery();
            }

            // A supplied list is copied; otherwise the folder is scanned with the same progress
            // sink and cancellation token.
            var files = precollectedFiles?.ToList() ?? CollectLibraryFiles(root, progress, ct);

            DocumentCount = files.Count;
            IndexedCount = 0;
            progress?.Report(new LibraryLoadProgress(
                "Indexing",
                $"Building search index for {files.Count:N0} file(s)…",
                0,
                $"Indexing {files.Count:N0} file(s)"));

            // All inserts share one transaction. If cancellation or an error throws mid-loop, the
            // transaction is disposed uncommitted and rolled back, and the connection stays in
            // _building until the next DisposeConnection.
            using var tx = connection.BeginTransaction();
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
            INSERT INTO docs_fts (relative_path, absolute_path, title, extension, content)
            VALUES ($rel, $abs, $title, $ext, $content);
            """;
            // Parameters are bound once and only their values change per row, so the insert is
            // prepared a single time.
            var pRel = cmd.Parameters.Add("$rel", SqliteType.Text);
            var pAbs = cmd.Parameters.Add("$abs", SqliteType.Text);
            var pTitle = cmd.Parameters.Add("$title", SqliteType.Text);
            var pExt = cmd.Parameters.Add("$ext", SqliteType.Text);
            var pContent = cmd.Parameters.Add("$content", SqliteType.Text);

            var processed = 0;
            foreach (var doc in files)
            {
                ct.ThrowIfCancellationRequested();
                processed++;
                // For example, the 40th of 250 files gives 40 * 100 / 250 = 16 percent.
                var pct = files.Count == 0 ? 100.0 : processed * 100.0 / files.Count;
                // Throttles reports to the first file, the last file and every tenth in between.
                if (processed == 1 || processed == files.Count || processed % 10 == 0)
                {
                    progress?.Report(new LibraryLoadProgress(
                        "Indexing",
                        $"{processed:N0} / {files.Count:N0} · {doc.RelativePath}",
                        pct,
                        doc.RelativePath));
                }
                // Title is the fallback content, so every file is findable by name even when
                // nothing is extracted; the extractor's out detail is discarded.
                var content = doc.Title;
                if (LibraryTextExtractor.CanIndex(doc.Extension))
                {
                    var extracted = LibraryTextExtractor.TryExtract(doc.AbsolutePath, out _);
                    if (!string.IsNullOrWhiteSpace(extracted))
                    {
                        content = extracted;
                        IndexedCount++;
                    }
                }
                else if (LibraryTextExtractor.IsAudioVideo(doc.Extension))
                {
                    // A media file's transcript is a same-named .txt beside it; the title is kept
                    // in front so title words still match the content column.
                    var transcript = TryReadSiblingWhisperText(doc.AbsolutePath);
                    if (!string.IsNullOrWhiteSpace(transcript))
                    {
                        content = doc.Title + "\n\n" + transcript;
                        IndexedCount++;
                    }
                }

                pRel.Value = doc.RelativePath;
                pAbs.Value = doc.AbsolutePath;
                pTitle.Value = doc.Title;
                pExt.Value = doc.Extension;
                pContent.Value = content;
                cmd.ExecuteNonQuery();
            }

            // Commit happens before publishing, and both fields change in one locked step, so
            // Search never sees an uncommitted index.
            tx.Commit();
            lock (_gate)
                (_connection, _building) = (connection, null);
            progress?.Report(new LibraryLoadProgress(
                "Indexing",
                $"Indexed {IndexedCount:N0} text document(s) of {files.Count:N0}",
                100,
                "Index ready"));
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the AND form of the query, so every term must match. FTS5 bm25 is lower for better
    /// matches, so ascending order puts the best first. The snippet comes from content with empty
    /// highlight markers and at most 28 tokens.
    /// </summary>
    public IReadOnlyList<LibrarySearchHit> Search(string query, int limit = 50)
    {
        lock (_gate)
        {
            if (_connection is null || string.IsNullOrWhiteSpace(query))
                return Array.Empty<LibrarySearchHit>();
            var match = ToFtsQuery(query);
            if (string.IsNullOrWhiteSpace(match))
                return Array.Empty<LibrarySearchHit>();

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            SELECT relative_path, absolute_path, title, extension,
                   snippet(docs_fts, 4, '', '', '…', 28) AS snip
            FROM docs_fts
            WHERE docs_fts MATCH $q
            ORDER BY bm25(docs_fts)
            LIMIT $limit;
            """;
            cmd.Parameters.AddWithValue("$q", match);
            cmd.Parameters.AddWithValue("$limit", limit);

            var results = new List<LibrarySearchHit>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                results.Add(new LibrarySearchHit(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? "" : reader.GetString(4)));
            }

            return results;
        }
    }

    /// <summary>Top matching docs as grounding passages (multi-term OR so partial entity matches still rank).</summary>
    public IReadOnlyList<LibraryRagPassage> SearchForRag(string query, int limit = 12, int maxCharsPerDoc = 24000)
    {
        // Uses OR, so a document matching any single term can rank. The full content column is
        // also read and trimmed around the raw query's words rather than around the FTS
        // expression.
        lock (_gate)
        {
            if (_connection is null || string.IsNullOrWhiteSpace(query))
                return Array.Empty<LibraryRagPassage>();
            var match = ToFtsQuery(query, LibraryFtsMatchMode.Or);
            if (string.IsNullOrWhiteSpace(match))
                return Array.Empty<LibraryRagPassage>();

            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            SELECT relative_path, absolute_path, title, extension,
                   snippet(docs_fts, 4, '', '', '…', 36) AS snip,
                   content
            FROM docs_fts
            WHERE docs_fts MATCH $q
            ORDER BY bm25(docs_fts)
            LIMIT $limit;
            """;
            cmd.Parameters.AddWithValue("$q", match);
            cmd.Parameters.AddWithValue("$limit", limit);

            var results = new List<LibraryRagPassage>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var rawContent = reader.IsDBNull(5) ? "" : reader.GetString(5);
                var body = BuildRagPassageBody(rawContent, query, maxCharsPerDoc);
                results.Add(new LibraryRagPassage(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? "" : reader.GetString(4),
                    body));
            }

            return results;
        }
    }

    /// <summary>
    /// Picks the most relevant excerpt from indexed content so long docs (report + notes) still answer questions that mention both topics.
    /// </summary>
    internal static string BuildRagPassageBody(string content, string query, int maxChars)
    {
        // maxChars is floored at 512, and content that already fits is returned whole.
        if (string.IsNullOrEmpty(content))
            return "";
        if (maxChars < 512)
            maxChars = 512;
        if (content.Length <= maxChars)
            return content;

        // With no usable terms the passage is simply the head of the content.
        var terms = ExtractContentTerms(query);
        if (terms.Count == 0)
            return content[..maxChars] + "\n…";

        // Spans whose gap is at most windowPad characters are merged. halfWindow is split evenly
        // around each hit: with maxChars 24000, halfWindow is 4000, so a hit at 10000 yields the
        // span 8000 to 10000 + length + 2000.
        const int windowPad = 80;
        var halfWindow = Math.Min(4000, maxChars / 3);
        var spans = new List<(int Start, int End)>();
        foreach (var term in terms)
        {
            var pos = 0;
            while (pos < content.Length)
            {
                // Case-insensitive search; advancing past each hit avoids finding the same
                // occurrence again.
                var idx = content.IndexOf(term, pos, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                    break;
                var start = Math.Max(0, idx - halfWindow / 2);
                var end = Math.Min(content.Length, idx + term.Length + halfWindow / 2);
                spans.Add((start, end));
                pos = idx + Math.Max(1, term.Length);
                // Twelve spans in total, shared across all terms, so early terms in the query can
                // use up every slot.
                if (spans.Count >= 12)
                    break;
            }

            if (spans.Count >= 12)
                break;
        }

        if (spans.Count == 0)
            return content[..maxChars] + "\n…";

        // Sorting by start lets one pass merge overlapping or near spans, keeping the furthest
        // end.
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<(int Start, int End)> { spans[0] };
        for (var i = 1; i < spans.Count; i++)
        {
            var last = merged[^1];
            if (spans[i].Start <= last.End + windowPad)
                merged[^1] = (last.Start, Math.Max(last.End, spans[i].End));
            else
                merged.Add(spans[i]);
        }

        // Spans are joined by a blank-line "…" separator and get a leading or trailing ellipsis
        // when cut from the middle. The budget is checked after the separator and leading
        // ellipsis, so the result can exceed maxChars by the one trailing ellipsis.
        var sb = new System.Text.StringBuilder();
        foreach (var span in merged)
        {
            if (sb.Length >= maxChars)
                break;
            if (sb.Length > 0)
                sb.AppendLine().AppendLine("…").AppendLine();
            if (span.Start > 0)
                sb.Append('…');
            var take = Math.Min(span.End - span.Start, maxChars - sb.Length);
            if (take <= 0)
                break;
            sb.Append(content, span.Start, take);
            if (span.Start + take < content.Length)
                sb.Append('…');
        }

        if (sb.Length <= 0)
            return content[..maxChars] + "\n…";
        return sb.ToString();
    }

    /// <summary>Full indexed content for a library-relative path.</summary>
    public string? TryGetIndexedContent(string relativePath, int maxChars = 24000)
    {
        lock (_gate)
        {
            // No index, or a blank path, gives null rather than an error.
            if (_connection is null || string.IsNullOrWhiteSpace(relativePath))
                return null;
            using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
            SELECT content FROM docs_fts
            WHERE relative_path = $rel
            LIMIT 1;
            """;
            // Backslashes become forward slashes to match the form CollectLibraryFiles stores in
            // relative_path.
            cmd.Parameters.AddWithValue("$rel", relativePath.Replace('\\', '/'));
            if (cmd.ExecuteScalar() is not string content || string.IsNullOrEmpty(content))
                return null;
            // Longer content is cut to maxChars and marked with a trailing ellipsis line.
            return content.Length <= maxChars ? content : content[..maxChars] + "\n…";
        }
    }

    /// <summary>
    /// Eager scan with no progress and no cancellation; the whole list is built before the first
    /// item is yielded.
    /// </summary>
    public static IEnumerable<LibraryIndexDocument> EnumerateLibraryFiles(string libraryRoot)
        => CollectLibraryFiles(libraryRoot, progress: null, ct: CancellationToken.None);

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, so deep folders cannot overflow the call
    /// stack. Folders that cannot be listed are skipped silently, and a missing root yields an
    /// empty list.
    /// </summary>
    public static List<LibraryIndexDocument> CollectLibraryFiles(
        string libraryRoot,
        IProgress<LibraryLoadProgress>? progress,
        CancellationToken ct)
    {
        var root = Path.GetFullPath(libraryRoot);
        var list = new List<LibraryIndexDocument>();
        if (!Directory.Exists(root))
            return list;

        var stack = new Stack<string>();
        stack.Push(root);
        var foldersVisited = 0;
        var filesSeen = 0;
        var matchedFiles = 0;

        while (stack.Count > 0)
        {
            // Cancellation thrown inside the enumeration loops below is absorbed by their
            // catch-all blocks; this check then throws on the next pass of the while loop.
            ct.ThrowIfCancellationRequested();
            var current = stack.Pop();
            foldersVisited++;

            string rel;
            try
            {
                rel = Path.GetRelativePath(root, current).Replace('\\', '/');
                // The root itself is labelled "(root)" in progress lines; if the relative path
                // fails, the absolute path is shown instead.
                if (rel is "." or "")
                    rel = "(root)";
            }
            catch
            {
                rel = current;
            }

            progress?.Report(new LibraryLoadProgress(
                "Scanning folders",
                $"{foldersVisited:N0} folder(s) · {matchedFiles:N0} matched file(s)",
                null,
                "Folder: " + rel));

            try
            {
                foreach (var dir in Directory.EnumerateDirectories(current))
                {
                    ct.ThrowIfCancellationRequested();
                    var name = Path.GetFileName(dir);
                    // Hidden folders, node_modules and any folder whose name ends in "_media" are
                    // never descended into.
                    if (string.IsNullOrEmpty(name) || name.StartsWith('.') ||
                        name.Equals("node_modules", StringComparison.OrdinalIgnoreCase) ||
                        name.EndsWith("_media", StringComparison.OrdinalIgnoreCase))
                        continue;
                    stack.Push(dir);
                }
            }
            catch
            {
                // skip
            }

            try
            {
                foreach (var file in Directory.EnumerateFiles(current))
                {
                    ct.ThrowIfCancellationRequested();
                    filesSeen++;
                    string relativePath;
                    try
                    {
                        relativePath = Path.GetRelativePath(root, file).Replace('\\', '/');
                    }
                    catch
                    {
                        continue;
                    }

                    // Drops dotfiles and any path with a segment starting with a dot.
                    if (relativePath.StartsWith('.') || relativePath.Contains("/.", StringComparison.Ordinal))
                        continue;

                    var ext = Path.GetExtension(file);
                    // Keeps only files the extractor can browse or index; skipped files are
                    // reported on every 200th file seen, so large skipped folders still show
                    // activity.
                    if (!LibraryTextExtractor.CanBrowse(ext) && !LibraryTextExtractor.CanIndex(ext))
                    {
                        if (filesSeen % 200 == 0)
                        {
                            progress?.Report(new LibraryLoadProgress(
                                "Scanning folders",
                                $"{foldersVisited:N0} folder(s) · {filesSeen:N0} file(s) seen · {matchedFiles:N0} matched",
                                null,
                                "Skipping: " + relativePath));
                        }

                        continue;
                    }

                    DateTimeOffset updated;
                    try
                    {
                        // A file whose timestamp cannot be read is left out of the list entirely.
                        updated = File.GetLastWriteTimeUtc(file);
                    }
                    catch
                    {
                        continue;
                    }

                    list.Add(new LibraryIndexDocument(
                        relativePath,
                        file,
                        Path.GetFileNameWithoutExtension(file),
                        ext,
                        updated));
                    matchedFiles++;

                    // Reports the first match and then every fifteenth.
                    if (matchedFiles == 1 || matchedFiles % 15 == 0)
                    {
                        progress?.Report(new LibraryLoadProgress(
                            "Scanning folders",
                            $"{foldersVisited:N0} folder(s) · {matchedFiles:N0} matched file(s)",
                            null,
                            relativePath));
                    }
                }
            }
            catch
            {
                // skip folder
            }
        }

        // The final scan report is the only one carrying a percent, 100.
        progress?.Report(new LibraryLoadProgress(
            "Scanning folders",
            $"Done · {foldersVisited:N0} folder(s) · {matchedFiles:N0} matched of {filesSeen:N0} seen",
            100,
            $"Found {matchedFiles:N0} library file(s)"));

        return list;
    }

    /// <summary>Reads `&lt;mediaName&gt;.txt` next to the media file when present.</summary>
    internal static string? TryReadSiblingWhisperText(string mediaAbsolutePath)
    {
        try
        {
            var dir = Path.GetDirectoryName(mediaAbsolutePath);
            var stem = Path.GetFileNameWithoutExtension(mediaAbsolutePath);
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(stem))
                return null;
            var txtPath = Path.Combine(dir, stem + ".txt");
            if (!File.Exists(txtPath))
                return null;
            var fi = new FileInfo(txtPath);
            if (fi.Length <= 0 || fi.Length > 2 * 1024 * 1024)
                return null;
            return LibraryTextExtractor.TryExtract(txtPath, out _);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits on whitespace and punctuation and drops tokens under 2 characters. Stop words and
    /// short tokens are then removed in tiers, falling back only when a tier leaves nothing. At
    /// most the 8 longest tokens are kept, and each is quoted as a prefix term. "What does the
    /// contract say about penalties?" becomes "contract"* AND "penalties"*.
    /// </summary>
    internal static string ToFtsQuery(string query, LibraryFtsMatchMode mode = LibraryFtsMatchMode.And)
    {
        var tokens = new List<string>();
        foreach (var raw in query.Split(new[] { ' ', '\t', '\r', '\n', ',', ';', ':', '/', '\\', '?', '!', '.', '(', ')', '"', '\'' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var t = raw.Replace("\"", "", StringComparison.Ordinal).Trim();
            if (t.Length < 2)
                continue;
            tokens.Add(t);
        }

        if (tokens.Count == 0)
            return "";

        // Strip chat filler first; FTS MATCH with hyphens/stop-word clutter often matches zero rows.
        var withoutStops = tokens.Where(t => !FtsStopWords.Contains(t) && t.Length >= 3).ToList();
        if (withoutStops.Count == 0)
            withoutStops = tokens.Where(t => !FtsStopWords.Contains(t)).ToList();
        if (withoutStops.Count == 0)
            withoutStops = tokens;
        if (withoutStops.Count > 8)
            withoutStops = withoutStops.OrderByDescending(t => t.Length).Take(8).ToList();

        // Quoting makes each token a literal string to FTS5, so words like OR or NEAR in user text
        // are not read as operators, and * matches any word beginning with it.
        var ftsTerms = withoutStops.Select(t => "\"" + t + "\"*").ToList();
        return string.Join(mode == LibraryFtsMatchMode.Or ? " OR " : " AND ", ftsTerms);
    }

    /// <summary>
    /// Case-insensitive; shared by ToFtsQuery and ExtractContentTerms so both drop the same
    /// conversational filler.
    /// </summary>
    private static readonly HashSet<string> FtsStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "and", "or", "but", "if", "then", "else", "when", "where", "why", "how", "who", "whom",
        "which", "what", "that", "this", "these", "those", "there", "here", "is", "are", "was", "were", "be", "been",
        "being", "am", "do", "does", "did", "doing", "have", "has", "had", "having", "can", "could", "would", "should",
        "will", "shall", "may", "might", "must", "about", "into", "from", "with", "without", "within", "for", "to", "of",
        "in", "on", "at", "by", "as", "than", "too", "very", "just", "also", "not", "no", "yes", "all", "any", "some",
        "more", "most", "other", "own", "same", "so", "such", "only", "over", "after", "before", "between", "out", "up",
        "down", "me", "my", "mine", "you", "your", "yours", "we", "our", "they", "them", "their", "it", "its", "he",
        "she", "his", "her", "please", "tell", "show", "find", "search", "ask", "question", "answer", "say", "says",
        "said", "mention", "mentions", "mentioned", "document", "documents", "file", "files", "content", "excerpt",
        "excerpts", "library", "something", "anything", "everything", "nothing", "regarding", "related", "concerning"
    };

    /// <summary>
    /// Like the ToFtsQuery tokenising, but with a 3-character minimum, case-insensitive
    /// de-duplication and no cap on count; original casing is kept because matching later ignores
    /// case.
    /// </summary>
    private static List<string> ExtractContentTerms(string query)
    {
        var terms = new List<string>();
        if (string.IsNullOrWhiteSpace(query))
            return terms;

        var parts = query.Split(new[] { ' ', '\t', '\r', '\n', ',', '.', '?', '!', ';', ':', '/', '\\', '(', ')', '"', '\'' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var raw in parts)
        {
            if (raw.Length < 3 || FtsStopWords.Contains(raw))
                continue;
            if (terms.Contains(raw, StringComparer.OrdinalIgnoreCase))
                continue;
            terms.Add(raw);
        }

        return terms;
    }

    /// <summary>
    /// Disposes both the published and the in-progress connection, ignoring errors, and always
    /// clears both fields so later queries return empty.
    /// </summary>
    private void DisposeConnection()
    {
        lock (_gate)
        {
            try
            {
                _connection?.Dispose();
                _building?.Dispose();
            }
            catch
            {
                // ignore
            }

            _connection = null;
            _building = null;
        }
    }

    /// <summary>
    /// Leaves the service usable; a later RebuildAsync opens a new connection.
    /// </summary>
    public void Dispose() => DisposeConnection();
}
