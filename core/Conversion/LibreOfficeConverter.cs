using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// The LibreOffice engine: soffice --headless --convert-to. Returns null on success, else the error
/// text (LibreOffice's own message where it gave one); only cancellation throws.
/// </summary>
public static class LibreOfficeConverter
{
    /// <summary>Generous: a large legacy workbook can take minutes on a slow machine.</summary>
    internal static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);

    // soffice hands a conversion to an instance already running on the same profile, so parallel
    // workers each rent a private profile; profiles are reused because creating one is slow.
    private static readonly ConcurrentBag<string> FreeProfiles = new();
    private static readonly string ProfileRoot =
        Path.Combine(Path.GetTempPath(), "lc-soffice", Environment.ProcessId.ToString());
    private static int _profileCount;

    static LibreOfficeConverter()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(ProfileRoot, recursive: true); } catch (Exception) { }
        };
    }

    public static string? FindSoffice() =>
        HostLocator.Find("soffice", "LibreOffice\\program") ?? HostLocator.Find("libreoffice", "LibreOffice\\program");

    public static Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        CancellationToken cancellationToken) => ConvertAsync(inputPath, outputPath, format, null, cancellationToken);

    /// <summary>As above; inputFilter names LibreOffice's import filter (e.g. UTF-8 text).</summary>
    internal static async Task<string?> ConvertAsync(string inputPath, string outputPath, OutputFormat format,
        string? inputFilter, CancellationToken cancellationToken)
    {
        if (format is not (OutputFormat.Xlsx or OutputFormat.Xls or OutputFormat.Csv or OutputFormat.Tsv or OutputFormat.Sqlite)
            || FormatRegistry.GetFamily(inputPath) is OutputFamily.Spreadsheet or OutputFamily.Database)
            return await ConvertOnceAsync(inputPath, outputPath, format, inputFilter, cancellationToken);

        // A text document has no sheet export: its HTML is opened in Calc, which turns its tables into sheets.
        var bridge = Path.Combine(Path.GetTempPath(), "lc-lo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bridge);
        try
        {
            var html = Path.Combine(bridge, Path.GetFileNameWithoutExtension(LoInputName(inputPath)) + ".html");
            return await ConvertOnceAsync(inputPath, html, OutputFormat.Html, inputFilter, cancellationToken)
                ?? await ConvertOnceAsync(html, outputPath, format, "calc_HTML_WebQuery", cancellationToken);
        }
        finally
        {
            try { Directory.Delete(bridge, recursive: true); } catch (Exception) { }
        }
    }

    private static async Task<string?> ConvertOnceAsync(string inputPath, string outputPath, OutputFormat format,
        string? inputFilter, CancellationToken cancellationToken)
    {
        var soffice = FindSoffice();
        if (soffice == null)
            return "LibreOffice (soffice) was not found.";

        var work = Path.Combine(Path.GetTempPath(), "lc-lo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            switch (format)
            {
                case OutputFormat.Markdown:
                {
                    var (html, error) = await RunAsync(soffice, inputPath, "html", work, inputFilter, cancellationToken);
                    if (error != null)
                        return error;
                    var markdown = HtmlToMarkdown(File.ReadAllText(html!));
                    File.WriteAllText(outputPath, markdown, new UTF8Encoding(false));
                    return null;
                }
                case OutputFormat.Sqlite:
                {
                    // Sheet option -1 writes every sheet as "<stem>-<sheet>.csv".
                    var (_, error) = await RunAsync(soffice, inputPath,
                        "csv:Text - txt - csv (StarCalc):44,34,76,1,,0,false,true,true,false,false,-1", work, inputFilter,
                        cancellationToken);
                    if (error != null)
                        return error;
                    WriteSqlite(work, Path.GetFileNameWithoutExtension(LoInputName(inputPath)), outputPath);
                    return null;
                }
                default:
                {
                    var filter = FilterFor(format);
                    if (filter == null)
                        return "LibreOffice can't write " + format + ".";
                    var (produced, error) = await RunAsync(soffice, inputPath, filter, work, inputFilter, cancellationToken);
                    if (error != null)
                        return error;
                    MoveOutputs(work, produced!, outputPath);
                    return null;
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch (Exception) { }
        }
    }

    private static string? FilterFor(OutputFormat format) => format switch
    {
        OutputFormat.Pdf => "pdf",
        OutputFormat.Docx => "docx:MS Word 2007 XML",
        OutputFormat.Rtf => "rtf",
        OutputFormat.Txt => "txt:Text (encoded):UTF8",
        OutputFormat.Odt => "odt",
        OutputFormat.Html => "html",
        OutputFormat.Epub => "epub",
        OutputFormat.Xlsx => "xlsx:Calc MS Excel 2007 XML",
        OutputFormat.Xls => "xls:MS Excel 97",
        OutputFormat.Csv => "csv:Text - txt - csv (StarCalc):44,34,76,1,,0,false,true,true",
        OutputFormat.Tsv => "tsv:Text - txt - csv (StarCalc):9,34,76,1,,0,false,true,true",
        OutputFormat.Pptx => "pptx:Impress MS PowerPoint 2007 XML",
        _ => null,
    };

    // soffice names its output after the input's file name; a package folder is passed as it is.
    private static string LoInputName(string inputPath) => Path.GetFileName(inputPath.TrimEnd('/', '\\'));

    /// <summary>Runs one conversion into workDir; returns the main output file, or the error text.</summary>
    private static async Task<(string? Output, string? Error)> RunAsync(string soffice, string inputPath, string filter,
        string workDir, string? inputFilter, CancellationToken cancellationToken)
    {
        if (!FreeProfiles.TryTake(out var profile))
            profile = Path.Combine(ProfileRoot, Interlocked.Increment(ref _profileCount).ToString());
        try
        {
            var args = new List<string>
            {
                "-env:UserInstallation=" + new Uri(profile + Path.DirectorySeparatorChar).AbsoluteUri,
                "--headless", "--invisible", "--nologo", "--norestore", "--nolockcheck",
            };
            if (inputFilter != null)
                args.Add("--infilter=" + inputFilter);
            args.AddRange(["--convert-to", filter, "--outdir", workDir, Path.GetFullPath(inputPath)]);
            var result = await ProcessRunner.RunAsync(soffice, args, Timeout, cancellationToken);
            if (result.TimedOut)
                return (null, $"LibreOffice timed out after {Timeout.TotalMinutes:0} minutes.");

            var ext = filter.Split(':')[0];
            var stem = Path.GetFileNameWithoutExtension(LoInputName(inputPath));
            var expected = Path.Combine(workDir, stem + "." + ext);
            if (File.Exists(expected))
                return (expected, null);
            // Multi-sheet CSV writes "<stem>-<sheet>.csv" instead.
            if (Directory.EnumerateFiles(workDir, "*." + ext).Any())
                return (Directory.EnumerateFiles(workDir, "*." + ext).First(), null);
            return (null, LibreOfficeMessage(result));
        }
        finally
        {
            FreeProfiles.Add(profile);
        }
    }

    private static string LibreOfficeMessage(ProcessRunner.Result result)
    {
        // soffice exits 0 even when it can't load the file; its message is on stdout or stderr.
        var lines = (result.StdErr + "\n" + result.StdOut)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.Contains("javaldx", StringComparison.OrdinalIgnoreCase) && !l.StartsWith("convert ", StringComparison.Ordinal))
            .ToList();
        var message = lines.FirstOrDefault(l => l.StartsWith("Error", StringComparison.OrdinalIgnoreCase)) ?? lines.FirstOrDefault();
        return "LibreOffice could not convert the file" + (message != null ? ": " + message : $" (exit code {result.ExitCode}).");
    }

    /// <summary>Moves the main output to outputPath and its companions (HTML images) beside it.</summary>
    private static void MoveOutputs(string workDir, string produced, string outputPath)
    {
        var targetDir = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.EnumerateFiles(workDir))
        {
            if (file == produced)
                continue;
            File.Move(file, Path.Combine(targetDir, Path.GetFileName(file)), overwrite: true);
        }
        File.Move(produced, outputPath, overwrite: true);
    }

    private static string HtmlToMarkdown(string html)
    {
        // Only the body is content; head styles would otherwise leak into the text.
        var body = Regex.Match(html, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var content = body.Success ? body.Groups[1].Value : html;
        content = Regex.Replace(content, @"<(style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var converter = new ReverseMarkdown.Converter(new ReverseMarkdown.Config
        {
            Tags = { Unknown = ReverseMarkdown.Config.UnknownTagsOption.Bypass },
            GithubFlavored = true,
            Formatting = { RemoveComments = true },
        });
        return converter.Convert(content).Trim() + "\n";
    }

    /// <summary>A table a sheet, named after the sheet; the first row names the columns.</summary>
    private static void WriteSqlite(string workDir, string stem, string outputPath)
    {
        var temp = Path.Combine(workDir, "out.sqlite");
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            connection.Open();
            var tableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var csv in Directory.EnumerateFiles(workDir, "*.csv").Order())
            {
                var name = Path.GetFileNameWithoutExtension(csv);
                if (name.StartsWith(stem + "-", StringComparison.Ordinal))
                    name = name[(stem.Length + 1)..];
                name = Unique(string.IsNullOrWhiteSpace(name) ? "Sheet" : name, tableNames);
                var rows = ReadCsv(File.ReadAllText(csv));
                if (rows.Count == 0)
                    continue;
                var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var header = rows[0].Select((c, i) => Unique(string.IsNullOrWhiteSpace(c) ? "Column" + (i + 1) : c.Trim(), columns)).ToList();
                using var tx = connection.BeginTransaction();
                using (var create = connection.CreateCommand())
                {
                    create.CommandText = $"CREATE TABLE {Quote(name)} ({string.Join(", ", header.Select(h => Quote(h) + " TEXT"))})";
                    create.ExecuteNonQuery();
                }
                using var insert = connection.CreateCommand();
                insert.CommandText = $"INSERT INTO {Quote(name)} VALUES ({string.Join(", ", header.Select((_, i) => "$p" + i))})";
                var parameters = header.Select((_, i) => insert.Parameters.Add("$p" + i, SqliteType.Text)).ToList();
                foreach (var row in rows.Skip(1))
                {
                    for (int i = 0; i < parameters.Count; i++)
                        parameters[i].Value = i < row.Count ? row[i] : DBNull.Value;
                    insert.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }
        File.Move(temp, outputPath, overwrite: true);
    }

    // Identifiers can't be parameters; they are quoted with their quotes doubled.
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static string Unique(string name, HashSet<string> taken)
    {
        var candidate = name;
        for (int n = 2; !taken.Add(candidate); n++)
            candidate = name + "_" + n;
        return candidate;
    }

    /// <summary>RFC 4180 rows: quoted fields may hold commas, doubled quotes and line breaks.</summary>
    private static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = [];
            }
            else if (c != '\uFEFF') field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
