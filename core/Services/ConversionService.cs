/*
 * Converts batches of files into one or more output formats and reports merged progress for the
 * whole run. RunAsync runs one Pass per format, in order; inside a pass Parallel.ForEachAsync
 * sends every file through ConvertFileAsync. That method picks a target, reserves an output name
 * in the RunState shared by all passes, converts in a private temp folder, runs the OCR,
 * transcript and subtitle options, and then reports to the Pass, whose snapshots feed the caller's
 * progress through the run's mapper. Archive entries are written into "(converted)" folders
 * recorded in _archiveFolders, so call ApplyArchiveOutputPlan before a run and
 * FinalizeArchivesAsync after it to pack them into zips. Both log files are written under one
 * lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>
/// Front end of the conversion engines: runs each file through its engine, one pass per format,
/// several files at a time, with merged progress, smart targets, output placement and archive repacking.
/// </summary>
public class ConversionService
{
    private readonly ProductProfile _product;
    /// <summary>
    /// Serializes appends to the two log files, because many files of a pass log at the same moment
    /// on different threads.
    /// </summary>
    private readonly object _logLock = new();
    // Archive path -> its "(converted)" folder and, for zip output, the zip it is packed into afterwards.
    private readonly ConcurrentDictionary<string, (string Folder, string Zip)> _archiveFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by ApplyArchiveOutputPlan; while null, ArchiveOutputDirectory falls back to the mode of
    /// the run being placed.
    /// </summary>
    private OutputMode? _archiveMode;
    /// <summary>
    /// Copied from the options of the latest RunAsync, so FinalizeArchivesAsync applies the
    /// conflict rule of the last run started before it.
    /// </summary>
    private ConflictResolution _archiveConflict;

    public ConversionService(ProductProfile product)
    {
        _product = product;
    }

    /// <summary>
    /// Called by NotifyOutput with the output path and LibraryIndexPreferredRoot; anything it
    /// throws goes to the debug log and never fails a file.
    /// </summary>
    public Action<string, string?>? OnConvertedOutputReady { get; set; }
    public string? LibraryIndexPreferredRoot { get; set; }
    /// <summary>
    /// OCR runs only on outputs whose family is Image; see RunOutputOptionsAsync.
    /// </summary>
    public bool ExtractTextFromImages { get; set; }
    /// <summary>
    /// Passed to ImageMagickConverter only; other engines ignore it.
    /// </summary>
    public bool ConvertToSrgb { get; set; }
    public bool ExtractTextFromSpeech { get; set; }
    public bool ExtractEmbeddedSubtitles { get; set; }
    // Defaults are the first item of each smart-target combo box.
    public OutputFormat SmartImageTarget { get; set; } = OutputFormat.Original;
    public OutputFormat SmartDocumentTarget { get; set; } = OutputFormat.Docx;
    public OutputFormat SmartSpreadsheetTarget { get; set; } = OutputFormat.Xls;
    public OutputFormat SmartDatabaseTarget { get; set; } = OutputFormat.Xls;
    public OutputFormat SmartVideoTarget { get; set; } = OutputFormat.WebM;
    public OutputFormat SmartAudioTarget { get; set; } = OutputFormat.Mp3;
    /// <summary>
    /// When set, archive entries are staged in a temp folder and packed by FinalizeArchivesAsync,
    /// and each entry's own output is not announced through OnConvertedOutputReady.
    /// </summary>
    public bool ArchiveOutputAsZip { get; set; }
    /// <summary>
    /// Without it IsArchiveEntry is false for every file, so extracted entries are placed like
    /// ordinary files by their FullPath.
    /// </summary>
    public bool LookInsideArchives { get; set; }

    /// <summary>False when LibreOffice, the engine most formats need, can't be found.</summary>
    public Task<bool> InitializeAsync() => Task.Run(() => LibreOfficeConverter.FindSoffice() != null);

    /// <summary>Starts a new archive plan: entries' outputs are placed for this mode and packed by FinalizeArchivesAsync.</summary>
    public void ApplyArchiveOutputPlan(OutputMode mode)
    {
        _archiveMode = mode;
        // Plans from an earlier run that were never finalized are dropped here, so the next
        // FinalizeArchivesAsync does not pack them.
        _archiveFolders.Clear();
    }

    /// <summary>
    /// Single-format entry point: createSubfolders becomes KeepStructure and singleCollectionFolder
    /// becomes SingleFolder.
    /// </summary>
    public Task<ConversionResult> ConvertParallelAsync(
        IEnumerable<WpdFileInfo> files, OutputFormat format, OutputMode mode,
        string? outputDirectory = null, string? rootPath = null, bool createSubfolders = true,
        ConflictResolution conflictResolution = ConflictResolution.AutoRename,
        IProgress<ParallelConversionProgress>? progress = null, CancellationToken cancellationToken = default,
        string? filenamePattern = null, bool preserveMetadata = false, bool singleCollectionFolder = false) =>
        RunAsync(files, [format],
            new RunOptions(mode, outputDirectory, rootPath, createSubfolders, conflictResolution, filenamePattern,
                preserveMetadata, singleCollectionFolder),
            progress, cancellationToken);

    /// <summary>
    /// Multi-format entry point; all formats share one RunState, so names reserved in one pass stay
    /// taken in the next.
    /// </summary>
    public Task<ConversionResult> ConvertParallelAsync(
        IEnumerable<WpdFileInfo> files, IReadOnlyList<OutputFormat> formats, OutputMode mode,
        string? outputDirectory, string? rootPath, bool keepFolderStructure, ConflictResolution conflictResolution,
        IProgress<ParallelConversionProgress>? progress, CancellationToken cancellationToken,
        string? filenamePattern, bool preserveMetadata) =>
        RunAsync(files, formats,
            new RunOptions(mode, outputDirectory, rootPath, keepFolderStructure, conflictResolution, filenamePattern,
                preserveMetadata, SingleFolder: false),
            progress, cancellationToken);

    /// <summary>
    /// With ArchiveOutputAsZip, packs what the run wrote for each archive into "&lt;name&gt;-converted.zip",
    /// by the run's conflict rule.
    /// </summary>
    public Task<IReadOnlyList<string>> FinalizeArchivesAsync() => Task.Run<IReadOnlyList<string>>(() =>
    {
        var zips = new List<string>();
        // The plans are taken and cleared first, so a later run starts with no folders even when
        // zip output is off.
        var plans = _archiveFolders.Values.ToList();
        _archiveFolders.Clear();
        // Without zip output the "(converted)" folders beside the archives are the final output
        // and are left in place.
        if (!ArchiveOutputAsZip)
            return zips;
        // Only archives that got at least one written entry have a folder to pack.
        foreach (var (folder, planned) in plans.Where(p => Directory.Exists(p.Folder)))
        {
            var zip = planned;
            try
            {
                // Skip leaves an existing zip alone; the finally block still deletes the staging
                // folder.
                if (File.Exists(zip) && _archiveConflict == ConflictResolution.Skip)
                    continue;
                // AutoRename probes "name-converted.zip", then "name-converted (2).zip",
                // "name-converted (3).zip" and so on; ChangeExtension with null removes ".zip"
                // before the suffix is added.
                for (int n = 2; File.Exists(zip) && _archiveConflict == ConflictResolution.AutoRename; n++)
                    zip = Path.ChangeExtension(planned, null) + $" ({n}).zip";
                // With Overwrite the old zip is removed because CreateFromDirectory will not write
                // over an existing file; deleting a missing file is not an error.
                File.Delete(zip);
                // The folder's contents become the zip's root entries, without the "(converted)"
                // folder itself.
                ZipFile.CreateFromDirectory(folder, zip);
                zips.Add(zip);
                Log($"Packed {folder} into {zip}");
                NotifyOutput(zip);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed pack is only logged; that zip is left out of the returned list.
                Log($"Could not pack {folder}: {ex.Message}");
            }
            finally
            {
                // The staging folder goes, and its private parent with it once empty.
                try { Directory.Delete(folder, recursive: true); Directory.Delete(Path.GetDirectoryName(folder)!); } catch (Exception) { }
            }
        }
        return zips;
    });

    /// <summary>
    /// Both logs live under the product's data folder; RunAsync deletes either one once it grows
    /// past 4 MiB.
    /// </summary>
    public static string GetLogFilePath(ProductProfile product) =>
        Path.Combine(product.DataDirectory, "Logs", "conversion.log");

    public static string GetDebugLogFilePath(ProductProfile product) =>
        Path.Combine(product.DataDirectory, "Logs", "debug.log");

    public static string BuildLibreOfficeMissingDialogMessage(ProductProfile product) =>
        $"LibreOffice is needed to convert {product.SourceFormatLabel} files, and it was not found on this computer.\n\n" +
        "Install LibreOffice (free) from https://www.libreoffice.org/download/ — or on Linux from your package manager " +
        "(e.g. \"apt install libreoffice\") — then try again.\n\n" +
        "If it is installed in an unusual place, add its program folder (the one holding soffice) to PATH.";

    /// <summary>
    /// KeepStructure and RootPath matter only in MirrorStructure mode with an output folder;
    /// SingleFolder outranks the mode for files that are not archive entries.
    /// </summary>
    private sealed record RunOptions(OutputMode Mode, string? OutputDirectory, string? RootPath, bool KeepStructure,
        ConflictResolution Conflict, string? Pattern, bool PreserveMetadata, bool SingleFolder);

    /// <summary>What a run shares across its passes: reserved output names and each source's outcome.</summary>
    private sealed class RunState
    {
        /// <summary>
        /// Every output path chosen in the run, across all passes and threads; it is locked on
        /// itself, so two files with the same stem in one folder cannot pick the same name before
        /// either file exists.
        /// </summary>
        public readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by source path; a failure in any pass keeps FinishFile from removing the original
        /// in InPlaceReplace mode.
        /// </summary>
        public readonly ConcurrentDictionary<string, bool> SourceFailed = new(StringComparer.OrdinalIgnoreCase);
        public readonly ConcurrentDictionary<string, bool> SourceConverted = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts when the run state is created, so rates and windows cover the whole run, not one
        /// pass.
        /// </summary>
        public readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Seconds since the run began at which each file finished, in any pass; this list and
        /// CompletedBytes are guarded by locking the list.
        /// </summary>
        public readonly List<double> CompletionSeconds = [];
        public long CompletedBytes;
    }

    private async Task<ConversionResult> RunAsync(IEnumerable<WpdFileInfo> files, IReadOnlyList<OutputFormat> formats,
        RunOptions options, IProgress<ParallelConversionProgress>? progress, CancellationToken cancellationToken)
    {
        // Materialized once, because the files are enumerated for sizes, for progress and once per
        // pass.
        var list = files.ToList();
        // No chosen format means one Auto pass, where each file gets its smart target.
        if (formats.Count == 0)
            formats = [OutputFormat.Auto];
        var result = new ConversionResult();
        var run = new RunState();
        // Remembered so FinalizeArchivesAsync packs with this run's conflict rule.
        _archiveConflict = options.Conflict;
        // Sizes are measured once per run and shared by all passes, since measuring a package
        // folder walks its contents.
        var sizes = new Dictionary<WpdFileInfo, long>();
        foreach (var f in list)
            sizes[f] = SourceSize(f);
        // The mapper turns each pass's progress into progress for the whole run, from the file
        // count, format names and total source bytes.
        var mapper = new MultiFormatProgressMapper(list.Count, formats.Select(f => f.ToString()).ToList(), sizes.Values.Sum());
        // Runs append to the product log (windows snapshot it into history); a large one starts afresh.
        foreach (var logPath in new[] { GetLogFilePath(_product), GetDebugLogFilePath(_product) })
        {
            try
            {
                // 4 * 1024 * 1024 bytes; a log that can't be checked or deleted is simply kept.
                if (File.Exists(logPath) && new FileInfo(logPath).Length > 4 * 1024 * 1024)
                    File.Delete(logPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Log($"Run started: {list.Count} file(s) -> {string.Join(", ", formats)}; mode {options.Mode}" +
            (options.OutputDirectory != null ? $", output {options.OutputDirectory}" : ""));
        try
        {
            // Passes run one after another: the next format starts only when every file has
            // finished the previous one.
            for (int i = 0; i < formats.Count; i++)
            {
                mapper.BeginPass(i);
                var pass = new Pass(list, sizes, formats[i], i, formats.Count, run, mapper, progress);
                // One file per processor at a time; cancelling the token makes ForEachAsync throw
                // OperationCanceledException out of this loop.
                var parallel = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount,
                    CancellationToken = cancellationToken,
                };
                await Parallel.ForEachAsync(list, parallel,
                    async (file, token) => await ConvertFileAsync(file, pass, options, token).ConfigureAwait(false));
                // The closing snapshot carries no activity and no completed path.
                mapper.EndPass(pass.Snapshot(null, null));
                // Each pass adds its own entries, so a source appears once per format in the
                // result.
                result.SuccessfulFiles.AddRange(pass.Result.SuccessfulFiles);
                result.FailedFiles.AddRange(pass.Result.FailedFiles);
                result.SkippedFiles.AddRange(pass.Result.SkippedFiles);
            }
        }
        catch (OperationCanceledException)
        {
            // The results gathered so far are dropped; the caller only sees the exception.
            Log("Run cancelled.");
            throw;
        }
        Log($"Run finished: {result.SuccessCount} converted, {result.FailureCount} failed, {result.SkippedCount} skipped " +
            $"in {run.Clock.Elapsed.TotalSeconds:0.0}s");
        return result;
    }

    private async Task ConvertFileAsync(WpdFileInfo file, Pass pass, RunOptions options, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var path = file.FullPath;
        // Separators are trimmed so a package folder given with a trailing slash still yields its
        // own name.
        var name = string.IsNullOrEmpty(file.FileName) ? Path.GetFileName(path.TrimEnd('/', '\\')) : file.FileName;
        // Starts as the pass format so a failure before the smart target is resolved still logs a
        // format.
        var target = pass.Format;
        string? outputPath = null;
        bool outputExisted = false;
        bool finished = false;
        // A fresh folder per file and pass for intermediate files; it is created only when
        // conversion starts and always removed in the finally block.
        var work = Path.Combine(Path.GetTempPath(), "lc-conv-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The registry also places TeX project folders and archives (as LaTeX documents).
            var engine = FormatRegistry.GetEngine(path);
            var family = FormatRegistry.GetFamily(path);
            var label = FormatRegistry.GetDetectedFormatLabel(path);
            // Auto is resolved per file, so one Auto pass can write different formats for
            // different files.
            target = pass.Format == OutputFormat.Auto ? ResolveSmartTarget(path, engine, family) : pass.Format;

            // Checks run in this order and the first reason wins; compatibility is tested only for
            // an explicit format, because smart targets are already chosen per family.
            string? skip = null;
            if (target == OutputFormat.Skip)
                skip = "No output format chosen";
            else if (target == OutputFormat.Original)
                skip = "Kept in its original format";
            else if (pass.Format != OutputFormat.Auto && !FormatRegistry.IsCompatible(family, target))
                skip = $"{label} can't be converted to {FormatLabel(target)}";
            else if (OutputFormatExtensions.InputAlreadyMatchesTarget(path, target))
                skip = "Already in " + FormatLabel(target);
            if (skip == null)
            {
                // A name is reserved only for files that will convert, so skipped files hold no
                // name.
                outputPath = ReserveOutputPath(file, target, options, pass.Run);
                // ReserveOutputPath returns null only under the Skip conflict rule.
                if (outputPath == null)
                    skip = "Output already exists";
            }
            if (skip != null)
            {
                pass.Skipped(file, target, skip, label);
                Log($"Skipped {path} ({FormatLabel(target)}): {skip}");
                // Marked finished before returning so the finally block still counts the skipped
                // file as completed in the pass.
                finished = true;
                return;
            }

            pass.Started(file, name, target);
            // Recorded before converting so DeletePartial never removes a file that was already
            // there, as under Overwrite.
            outputExisted = File.Exists(outputPath);
            Directory.CreateDirectory(work);
            var error = await ConvertWithEngineAsync(path, outputPath!, target, engine, work, token).ConfigureAwait(false);
            // An engine that reports success without writing the file is treated as a failure.
            if (error == null && !File.Exists(outputPath))
                error = "No output was written.";
            if (error != null)
            {
                pass.Failed(file, name, target, error);
                Log($"Failed {path} -> {FormatLabel(target)}: {error}");
                DeletePartial(outputPath!, outputExisted);
                finished = true;
                return;
            }

            // Timestamps are copied before the output options run, which work on the output file.
            if (options.PreserveMetadata)
                CopyTimestamps(path, outputPath!);
            // Failures here are only logged; the file still counts as converted.
            await RunOutputOptionsAsync(path, outputPath!, token).ConfigureAwait(false);
            // Outputs packed into a zip are announced once, as the zip.
            if (!(ArchiveOutputAsZip && IsArchiveEntry(file)))
                NotifyOutput(outputPath!);
            // Reported after the notification, so the Pass's success entry follows any hook call.
            pass.Succeeded(file, name, target, outputPath!);
            Log($"Converted {path} -> {outputPath}");
            finished = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation of this run's token lands here; finished stays false, so
            // FinishFile does not count or name the file.
            if (outputPath != null)
                DeletePartial(outputPath, outputExisted);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including a cancellation not raised by this token, fails just
            // this file; the debug log gets the full exception.
            pass.Failed(file, name, target, ex.Message);
            Log($"Failed {path} -> {FormatLabel(target)}: {ex.Message}");
            Debug($"{path}: {ex}");
            if (outputPath != null)
                DeletePartial(outputPath, outputExisted);
            finished = true;
        }
        finally
        {
            // A work folder that can't be removed is left behind rather than failing the file.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); } catch (Exception) { }
            // A file cut off by cancellation is neither counted nor named as completed.
            if (finished)
                FinishFile(file, pass, options);
        }
    }

    /// <summary>In the last pass a source is done: InPlaceReplace removes it once its outputs exist.</summary>
    private void FinishFile(WpdFileInfo file, Pass pass, RunOptions options)
    {
        var path = file.FullPath;
        // The original goes only after the last pass, in InPlaceReplace mode, for a file not taken
        // from an archive, that converted in at least one pass and failed in none; a file skipped
        // in every pass is kept.
        if (pass.IsLastPass && options.Mode == OutputMode.InPlaceReplace && !IsArchiveEntry(file)
            && pass.Run.SourceConverted.ContainsKey(path) && !pass.Run.SourceFailed.ContainsKey(path))
        {
            try
            {
                // Package formats are folders, so they are removed recursively.
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive: true);
                else
                    File.Delete(path);
                Log($"Removed original {path}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log($"Could not remove original {path}: {ex.Message}");
            }
        }
        // Called whether or not the original was removed, so progress counts every finished file.
        pass.Completed(file, path);
    }

    private OutputFormat ResolveSmartTarget(string path, ConversionEngine engine, OutputFamily family)
    {
        // XPS and Publisher files always go to PDF, whatever their family's smart setting.
        if (engine is ConversionEngine.XpsDocument or ConversionEngine.MicrosoftPublisher)
            return OutputFormat.Pdf;
        // Checked before the family, so database inputs always use SmartDatabaseTarget whatever
        // their family.
        if (FormatRegistry.IsDatabaseInput(path))
            return SmartDatabaseTarget;
        return family switch
        {
            OutputFamily.Image => SmartImageTarget,
            OutputFamily.Document => SmartDocumentTarget,
            OutputFamily.Spreadsheet => SmartSpreadsheetTarget,
            OutputFamily.Database => SmartDatabaseTarget,
            OutputFamily.Video => SmartVideoTarget,
            OutputFamily.Audio => SmartAudioTarget,
            OutputFamily.Presentation => OutputFormat.Pptx,
            OutputFamily.Drawing => OutputFormat.Pdf,
            _ => FormatRegistry.DefaultTargetFor(family),
        };
    }

    /// <summary>
    /// Returns null on success or the error text; the work folder holds the intermediate files of
    /// the two-step paths.
    /// </summary>
    private async Task<string?> ConvertWithEngineAsync(string input, string output, OutputFormat target,
        ConversionEngine engine, string work, CancellationToken token)
    {
        // Trimmed so a package folder path ending in a separator still gives a stem.
        var stem = Path.GetFileNameWithoutExtension(input.TrimEnd('/', '\\'));
        switch (engine)
        {
            case ConversionEngine.ImageMagick:
                return await ImageMagickConverter.ConvertAsync(input, output, target, ConvertToSrgb, token).ConfigureAwait(false);
            case ConversionEngine.Ffmpeg:
                return await FfmpegConverter.ConvertAsync(input, output, target, token).ConfigureAwait(false);
            // Text is read by the format's own reader; a Txt target is written directly as UTF-8
            // without a byte-order mark, and anything else goes through a temporary .txt that
            // LibreOffice imports with the UTF8 text filter.
            case ConversionEngine.WordStar or ConversionEngine.AmiPro:
            {
                var text = engine == ConversionEngine.WordStar ? WordStarFormatConverter.ReadText(input) : AmiProReader.ReadText(input);
                if (target == OutputFormat.Txt)
                {
                    File.WriteAllText(output, text, new UTF8Encoding(false));
                    return null;
                }
                var txt = Path.Combine(work, stem + ".txt");
                File.WriteAllText(txt, text, new UTF8Encoding(false));
                return await LibreOfficeConverter.ConvertAsync(txt, output, target, "Text (encoded):UTF8", token).ConfigureAwait(false);
            }
            // ResolveSmartTarget sends XPS to PDF in Auto passes, so this error can only come from
            // an explicit other format.
            case ConversionEngine.XpsDocument:
                return target == OutputFormat.Pdf
                    ? await XpsConverter.ConvertToPdfAsync(input, output, token).ConfigureAwait(false)
                    : "XPS documents convert to PDF only.";
            case ConversionEngine.Latex:
            {
                // Pandoc writes the target directly when it can; otherwise it makes a DOCX in the
                // work folder and LibreOffice converts that, the second step running only when the
                // first returned null.
                if (LatexDocumentConverter.PandocWrites(target))
                    return await LatexDocumentConverter.ConvertAsync(input, output, target, token).ConfigureAwait(false);
                var docx = Path.Combine(work, stem + ".docx");
                return await LatexDocumentConverter.ConvertAsync(input, docx, OutputFormat.Docx, token).ConfigureAwait(false)
                    ?? await LibreOfficeConverter.ConvertAsync(docx, output, target, token).ConfigureAwait(false);
            }
            default:
            {
                // iWork packages are first prepared in the work folder, since LibreOffice is
                // handed the prepared copy instead of the package.
                var source = IWorkFormats.CompoundExtensions.Contains(Path.GetExtension(input.TrimEnd('/', '\\')), StringComparer.OrdinalIgnoreCase)
                    ? IWorkFormats.PrepareForLibreOffice(input, work)
                    : input;
                return await LibreOfficeConverter.ConvertAsync(source, output, target, token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>OCR, transcript and subtitles; an option's failure is logged, never a failed file.</summary>
    private async Task RunOutputOptionsAsync(string input, string output, CancellationToken token)
    {
        // OCR and transcripts depend on what was written, while subtitles depend on the source.
        var outputFamily = FormatRegistry.GetFamily(output);
        // Catches everything except cancellation of this run, which propagates up to
        // ConvertFileAsync and stops the file.
        async Task Option(string what, Func<Task<string?>> action)
        {
            try
            {
                var error = await action().ConfigureAwait(false);
                if (error != null)
                    Log($"{what} failed for {output}: {error}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                Log($"{what} failed for {output}: {ex.Message}");
            }
        }
        if (ExtractTextFromImages && outputFamily == OutputFamily.Image)
            await Option("OCR", () => MediaTextExtraction.OcrAsync(output, token)).ConfigureAwait(false);
        if (ExtractTextFromSpeech && outputFamily is OutputFamily.Audio or OutputFamily.Video)
            await Option("Transcript", () => MediaTextExtraction.TranscribeAsync(output, token)).ConfigureAwait(false);
        if (ExtractEmbeddedSubtitles && FormatRegistry.GetFamily(input) == OutputFamily.Video)
            await Option("Subtitles", async () =>
            {
                // The helper's outcome is not checked; only an exception from it is logged.
                await FfmpegConverter.ExtractSubtitlesAsync(input, output, token).ConfigureAwait(false);
                return null;
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Needs LookInsideArchives and a known archive path; otherwise the entry is placed like any
    /// other file.
    /// </summary>
    private bool IsArchiveEntry(WpdFileInfo file) =>
        LookInsideArchives && file.IsFromArchive && !string.IsNullOrEmpty(file.SourceArchivePath);

    /// <summary>Where the output goes, by mode and conflict rule; null when Skip meets an existing output.</summary>
    private string? ReserveOutputPath(WpdFileInfo file, OutputFormat target, RunOptions options, RunState run)
    {
        // Computed first because, for archive entries, it registers the archive in
        // _archiveFolders, which the next check indexes by the same full path.
        var dir = OutputDirectoryFor(file, options);
        // Skip leaves an archive's earlier zip as it is, so its entries aren't converted again.
        if (IsArchiveEntry(file) && ArchiveOutputAsZip && options.Conflict == ConflictResolution.Skip
            && File.Exists(_archiveFolders[Path.GetFullPath(file.SourceArchivePath!)].Zip))
            return null;
        // The folder is created even when the conflict rule later returns null.
        Directory.CreateDirectory(dir);
        var source = file.FullPath.TrimEnd('/', '\\');
        var stem = FilenamePattern.Apply(options.Pattern, source, target);
        var ext = target.GetExtension();

        // The check and the reservation happen under one lock so parallel files can't both take
        // the same free name.
        lock (run.Reserved)
        {
            // A name counts as taken if this run reserved it or a file or folder already has it.
            bool Taken(string p) => run.Reserved.Contains(p) || File.Exists(p) || Directory.Exists(p);
            var candidate = Path.Combine(dir, stem + ext);
            if (Taken(candidate))
            {
                if (options.Conflict == ConflictResolution.Skip)
                    return null;
                if (options.Conflict == ConflictResolution.AutoRename)
                {
                    // For example, if "report.docx" is taken, "report (2).docx" is tried, then
                    // "report (3).docx", until one is free.
                    for (int n = 2; Taken(candidate); n++)
                        candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
                }
            }
            // Any other conflict rule keeps the first candidate even when taken; it stays reserved
            // for the rest of the run, later passes included.
            run.Reserved.Add(candidate);
            return candidate;
        }
    }

    private string OutputDirectoryFor(WpdFileInfo file, RunOptions options)
    {
        // Archive entries come first; the single folder applies only to other files with an output
        // folder set.
        if (IsArchiveEntry(file))
            return ArchiveOutputDirectory(file, options);
        if (options.SingleFolder && !string.IsNullOrEmpty(options.OutputDirectory))
            return options.OutputDirectory;
        // Outside MirrorStructure, or without an output folder, outputs go beside the source.
        var sourceDir = Path.GetDirectoryName(Path.GetFullPath(file.FullPath.TrimEnd('/', '\\')))!;
        if (options.Mode != OutputMode.MirrorStructure || string.IsNullOrEmpty(options.OutputDirectory))
            return sourceDir;
        return options.KeepStructure ? MirrorBelow(options.OutputDirectory, options.RootPath, sourceDir) : options.OutputDirectory;
    }

    /// <summary>outputDir plus the path of dir below root (just outputDir when dir isn't below root).</summary>
    private static string MirrorBelow(string outputDir, string? root, string dir)
    {
        // Example: root "C:\in" and dir "C:\in\a\b" give "a\b", so the result is outputDir\a\b; a
        // dir equal to root, above it or on another drive gives outputDir.
        if (string.IsNullOrEmpty(root))
            return outputDir;
        var rel = Path.GetRelativePath(Path.GetFullPath(root), dir);
        if (rel == "." || rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel))
            return outputDir;
        return Path.Combine(outputDir, rel);
    }

    /// <summary>"&lt;archive name&gt; (converted)" beside the archive (or mirrored under the output folder), plus the entry's folders.</summary>
    private string ArchiveOutputDirectory(WpdFileInfo file, RunOptions options)
    {
        var archive = Path.GetFullPath(file.SourceArchivePath!);
        var archiveDir = Path.GetDirectoryName(archive)!;
        var baseDir = (_archiveMode ?? options.Mode) == OutputMode.MirrorStructure && !string.IsNullOrEmpty(options.OutputDirectory)
            ? (options.KeepStructure ? MirrorBelow(options.OutputDirectory, options.RootPath, archiveDir) : options.OutputDirectory)
            : archiveDir;
        var name = Path.GetFileNameWithoutExtension(archive);
        // "data.tar.gz" loses ".gz" above and ".tar" here, so its folder is "data (converted)".
        if (name.EndsWith(".tar", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        // Zip output is staged in a private folder, so only what this run writes is packed.
        var folder = _archiveFolders.GetOrAdd(archive, _ => (ArchiveOutputAsZip
            ? Path.Combine(Path.GetTempPath(), "lc-zip-" + Guid.NewGuid().ToString("N"), name + " (converted)")
            : Path.Combine(baseDir, name + " (converted)"), Path.Combine(baseDir, name + "-converted.zip"))).Folder;
        // Entry folders are mirrored; ".." segments can't climb out of the folder.
        var parts = (file.ArchiveEntryPath ?? "").Split('/', '\\', StringSplitOptions.RemoveEmptyEntries)
            .SkipLast(1).Where(p => p is not ("." or "..")).ToArray();
        return parts.Length == 0 ? folder : Path.Combine([folder, .. parts]);
    }

    private static void CopyTimestamps(string source, string output)
    {
        // Package sources are folders, so their times come from DirectoryInfo.
        FileSystemInfo info = Directory.Exists(source) ? new DirectoryInfo(source) : new FileInfo(source);
        File.SetCreationTimeUtc(output, info.CreationTimeUtc);
        File.SetLastWriteTimeUtc(output, info.LastWriteTimeUtc);
        File.SetLastAccessTimeUtc(output, info.LastAccessTimeUtc);
    }

    private static void DeletePartial(string outputPath, bool existedBefore)
    {
        try
        {
            // Only an output this run created is removed; errors are ignored so cleanup never
            // hides the file's real failure.
            if (!existedBefore && File.Exists(outputPath))
                File.Delete(outputPath);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A missing or zero size is measured, which also covers package folders.
    /// </summary>
    private static long SourceSize(WpdFileInfo file) =>
        file.FileSize > 0 ? file.FileSize : IWorkFormats.GetContentLength(file.FullPath);

    /// <summary>
    /// ".docx" gives "DOCX"; an empty extension or a bare "." falls back to the enum name.
    /// </summary>
    private static string FormatLabel(OutputFormat format) =>
        format.GetExtension() is { Length: > 1 } ext ? ext.TrimStart('.').ToUpperInvariant() : format.ToString();

    /// <summary>
    /// Groups files by extension for the charts; extensionless paths use the detected format label.
    /// </summary>
    private static string TypeLabel(string path) =>
        Path.GetExtension(path.TrimEnd('/', '\\')) is { Length: > 1 } ext ? ext.TrimStart('.').ToUpperInvariant() : FormatRegistry.GetDetectedFormatLabel(path);

    private void NotifyOutput(string path)
    {
        try
        {
            OnConvertedOutputReady?.Invoke(path, LibraryIndexPreferredRoot);
        }
        catch (Exception ex)
        {
            Debug($"Output hook failed for {path}: {ex.Message}");
        }
    }

    private void Log(string line)
    {
        // Every log line is also written to the debug log.
        Append(GetLogFilePath(_product), line);
        Debug(line);
    }

    private void Debug(string line) => Append(GetDebugLogFilePath(_product), line);

    private void Append(string logPath, string line)
    {
        try
        {
            lock (_logLock)
            {
                // The folder is created each time, so deleting the Logs folder mid-run doesn't
                // stop logging; write errors are dropped.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>One format's pass: its results and its progress, reported through the run's mapper.</summary>
    private sealed class Pass
    {
        /// <summary>
        /// Guards the counters, the active-status map and the Result lists, since many files report
        /// at once.
        /// </summary>
        private readonly object _lock = new();
        private readonly IReadOnlyDictionary<WpdFileInfo, long> _sizes;
        private readonly int _index;
        private readonly int _formatCount;
        private readonly MultiFormatProgressMapper _mapper;
        private readonly IProgress<ParallelConversionProgress>? _progress;
        private readonly Dictionary<string, int> _remainingByType = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _completedByType = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _bucketQueued = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _bucketCompleted = new(StringComparer.Ordinal);
        /// <summary>
        /// Latest status line per file still in the pass; Completed removes it and reports it as
        /// the activity.
        /// </summary>
        private readonly Dictionary<WpdFileInfo, string> _active = new();
        private readonly int _total;
        private readonly long _totalBytes;
        private int _completed, _success, _fail, _skip;
        private long _completedBytes, _outputBytes;

        public Pass(IReadOnlyList<WpdFileInfo> files, IReadOnlyDictionary<WpdFileInfo, long> sizes,
            OutputFormat format, int index, int formatCount, RunState run, MultiFormatProgressMapper mapper,
            IProgress<ParallelConversionProgress>? progress)
        {
            _sizes = sizes;
            Format = format;
            _index = index;
            _formatCount = formatCount;
            Run = run;
            _mapper = mapper;
            _progress = progress;
            _total = files.Count;
            // Every file starts as remaining in its type and size bucket; Completed moves it over.
            foreach (var f in files)
            {
                var type = TypeLabel(f.FullPath);
                _remainingByType[type] = _remainingByType.GetValueOrDefault(type) + 1;
                var bucket = ConversionSizeBuckets.For(sizes[f]);
                _bucketQueued[bucket] = _bucketQueued.GetValueOrDefault(bucket) + 1;
                _totalBytes += sizes[f];
            }
        }

        public OutputFormat Format { get; }
        public RunState Run { get; }
        public ConversionResult Result { get; } = new();
        /// <summary>
        /// Only the last pass removes originals and names completed sources.
        /// </summary>
        public bool IsLastPass => _index == _formatCount - 1;

        public void Started(WpdFileInfo file, string name, OutputFormat target)
        {
            lock (_lock)
            {
                _active[file] = $"{name} → {FormatLabel(target)}";
                Report($"Converting {name} to {FormatLabel(target)}", null);
            }
        }

        public void Succeeded(WpdFileInfo file, string name, OutputFormat target, string outputPath)
        {
            // The output size is read before taking the lock; SourceConverted is a concurrent map
            // and needs none.
            long size = new FileInfo(outputPath).Length;
            Run.SourceConverted[file.FullPath] = true;
            lock (_lock)
            {
                _success++;
                _outputBytes += size;
                Result.SuccessfulFiles.Add(new SuccessfulFileResult
                {
                    SourceFile = file, OutputPath = outputPath, OutputSize = size, OutputFormat = target,
                });
                _active[file] = $"Converted {name} to {FormatLabel(target)}";
            }
        }

        public void Failed(WpdFileInfo file, string name, OutputFormat target, string error)
        {
            Run.SourceFailed[file.FullPath] = true;
            lock (_lock)
            {
                _fail++;
                Result.FailedFiles.Add(new FailedFileResult { SourceFile = file, Error = error, OutputFormat = target });
                _active[file] = $"Failed {name} ({FormatLabel(target)}): {error}";
            }
        }

        public void Skipped(WpdFileInfo file, OutputFormat target, string reason, string label)
        {
            lock (_lock)
            {
                _skip++;
                Result.SkippedFiles.Add(new SkippedFileResult
                {
                    File = file, Reason = reason, OutputFormat = target, DetectedFormatLabel = label,
                });
                _active[file] = $"Skipped {file.FileName}: {reason}";
            }
        }

        /// <summary>The file is done in this pass; in the last pass its source is named as completed.</summary>
        public void Completed(WpdFileInfo file, string path)
        {
            lock (_lock)
            {
                // Counters advance here, not in Succeeded, Failed or Skipped, so the percentage
                // includes skipped and failed files.
                _completed++;
                _completedBytes += _sizes[file];
                var type = TypeLabel(path);
                _remainingByType[type] = _remainingByType.GetValueOrDefault(type) - 1;
                _completedByType[type] = _completedByType.GetValueOrDefault(type) + 1;
                var bucket = ConversionSizeBuckets.For(_sizes[file]);
                _bucketCompleted[bucket] = _bucketCompleted.GetValueOrDefault(bucket) + 1;
                // Always taken inside the pass lock, never the other way round.
                lock (Run.CompletionSeconds)
                {
                    Run.CompletionSeconds.Add(Run.Clock.Elapsed.TotalSeconds);
                    Run.CompletedBytes += _sizes[file];
                }
                var activity = _active.Remove(file, out var message) ? message : null;
                // The completed path is passed only in the last pass, when the source is done in
                // every format.
                Report(activity, IsLastPass ? path : null);
            }
        }

        private void Report(string? activity, string? lastCompleted)
        {
            if (_progress == null)
                return;
            // Called while the pass lock is held; Snapshot takes the same lock again, which the
            // Monitor lock allows.
            _progress.Report(_mapper.Map(Snapshot(activity, lastCompleted)));
        }

        public ParallelConversionProgress Snapshot(string? activity, string? lastCompleted)
        {
            lock (_lock)
            {
                // Integer division: 7 of 9 files gives 77; an empty pass reports 100.
                int percent = _total > 0 ? _completed * 100 / _total : 100;
                return new ParallelConversionProgress
                {
                    CompletedCount = _completed,
                    TotalFiles = _total,
                    PercentComplete = percent,
                    CompletedJobs = _completed,
                    TotalJobs = _total,
                    FormatCount = _formatCount,
                    ActiveFileFormatsCompleted = _index,
                    ActiveFileFormatsTotal = _formatCount,
                    ThreadStatuses = _active.Values.ToList(),
                    StatusMessage = $"{_completed:N0} of {_total:N0} files ({percent}%)",
                    ActivityMessage = activity,
                    LastCompletedSourcePath = lastCompleted,
                    Charts = Charts(),
                };
            }
        }

        private ConversionChartSnapshot Charts()
        {
            double elapsed = Run.Clock.Elapsed.TotalSeconds;
            List<double> times;
            long runBytes;
            // Copied under the lock so the chart math runs on a stable list.
            lock (Run.CompletionSeconds)
            {
                times = [.. Run.CompletionSeconds];
                runBytes = Run.CompletedBytes;
            }
            // At most about sixty windows, however long the run.
            double window = Math.Max(10, elapsed / 60);
            // Example: after 1800 s each window is 30 s, giving 60; after 25 s windows are 10 s,
            // giving 3.
            int windows = Math.Max(1, (int)Math.Ceiling(elapsed / window));
            var perWindow = new int[windows];
            foreach (var t in times)
                perWindow[Math.Min(windows - 1, (int)(t / window))]++;
            var overTime = new int[windows];
            // Running total of per-window counts, for the cumulative curve.
            for (int i = 0, sum = 0; i < windows; i++)
                overTime[i] = sum += perWindow[i];
            // Floored at a millisecond to avoid dividing by zero right at the start.
            double minutes = Math.Max(elapsed, 0.001) / 60;
            // The moving average covers the last 60 s, or the whole run if shorter: 30 files in
            // the first 40 s give 45 per minute.
            double recentSpan = Math.Min(60, Math.Max(elapsed, 0.001));
            return new ConversionChartSnapshot
            {
                RateFilesPerMinute = times.Count / minutes,
                RateMovingAverage = times.Count(t => t >= elapsed - 60) / (recentSpan / 60),
                FilesCompletedPerWindow = perWindow,
                CompletedOverTime = overTime,
                ElapsedSeconds = elapsed,
                RemainingByType = _remainingByType.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
                    .Select(kv => new ConversionTypeCount(kv.Key, kv.Value)).ToList(),
                RemainingSourceBytes = _totalBytes - _completedBytes,
                CompletedSourceBytes = _completedBytes,
                LatestBytesPerSecond = runBytes / Math.Max(elapsed, 0.001),
                SizeBuckets = ConversionSizeBuckets.All.Where(_bucketQueued.ContainsKey)
                    .Select(b => new ConversionSizeBucketCount(b, _bucketQueued[b], _bucketCompleted.GetValueOrDefault(b))).ToList(),
                CompletedByType = _completedByType.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value)
                    .Select(kv => new ConversionTypeCount(kv.Key, kv.Value)).ToList(),
                FormatSizeTotals = [new ConversionFormatSizeTotal("Original", _totalBytes), new ConversionFormatSizeTotal(Format.ToString(), _outputBytes)],
                TotalFiles = _total,
                CompletedCount = _completed,
                SuccessCount = _success,
                FailCount = _fail,
                SkipCount = _skip,
                TotalJobs = _total,
                CompletedJobs = _completed,
                SuccessJobs = _success,
                FailJobs = _fail,
                SkipJobs = _skip,
                FormatCount = _formatCount,
                ActiveFileFormatsCompleted = _index,
                ActiveFileFormatsTotal = _formatCount,
                TotalSourceBytes = _totalBytes,
            };
        }
    }
}
