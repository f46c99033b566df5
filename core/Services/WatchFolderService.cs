using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Services;

/// <summary>
/// Watches one folder (not its subfolders) for new input files and reports each once, after it has
/// stopped growing. Events come from timer threads, not the UI thread.
/// </summary>
public class WatchFolderService : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    // A file is complete once its size and time stamp have not changed for this long.
    private static readonly TimeSpan StableFor = TimeSpan.FromSeconds(1);

    private readonly ProductProfile _product;
    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    // Folder + name stem of every reported file. Conversions write "<stem>.<ext>" (or "<stem> (2).<ext>",
    // "<stem>.<ext>.txt") beside it, and those outputs must not be reported as new inputs.
    private readonly List<string> _reportedStems = [];
    private FileSystemWatcher? _watcher;
    private Timer? _timer;

    private sealed class Pending
    {
        public long Size = -1;
        public DateTime LastWrite;
        public DateTime ChangedAtUtc = DateTime.UtcNow;
    }

    public WatchFolderService(ProductProfile product) => _product = product;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<List<string>>? FilesDetected;

    public bool IsWatching
    {
        get
        {
            lock (_gate)
                return _watcher != null;
        }
    }

    public void Start(string folderPath)
    {
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException("Folder not found: " + folderPath);
        Stop();
        var watcher = new FileSystemWatcher(folderPath)
        {
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        watcher.Created += (_, e) => Track(e.FullPath);
        watcher.Changed += (_, e) => Track(e.FullPath);
        watcher.Renamed += (_, e) => Track(e.FullPath);
        watcher.Error += (_, e) => StatusChanged?.Invoke(this, "Watch error: " + e.GetException().Message);
        lock (_gate)
        {
            _watcher = watcher;
            _timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
        }
        watcher.EnableRaisingEvents = true;
        StatusChanged?.Invoke(this, "Watching: " + folderPath);
    }

    public void Stop()
    {
        FileSystemWatcher? watcher;
        lock (_gate)
        {
            watcher = _watcher;
            _watcher = null;
            _timer?.Dispose();
            _timer = null;
            _pending.Clear();
        }
        if (watcher == null)
            return;
        watcher.EnableRaisingEvents = false;
        watcher.Dispose();
        StatusChanged?.Invoke(this, "Stopped watching.");
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    private void Track(string path)
    {
        if (!_product.HasInputExtension(path))
            return;
        lock (_gate)
        {
            if (_watcher == null || _seen.Contains(path))
                return;
            if (IsOutputOfReported(path))
            {
                _seen.Add(path);
                return;
            }
            if (_pending.TryGetValue(path, out var p))
                p.ChangedAtUtc = DateTime.UtcNow;
            else
                _pending[path] = new Pending();
        }
    }

    private bool IsOutputOfReported(string path)
    {
        var stem = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
        return _reportedStems.Any(s => stem.Equals(s, StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith(s + " (", StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith(s + ".", StringComparison.OrdinalIgnoreCase));
    }

    private void Poll()
    {
        var ready = new List<string>();
        lock (_gate)
        {
            if (_watcher == null)
                return;
            var now = DateTime.UtcNow;
            foreach (var (path, p) in _pending.ToList())
            {
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    _pending.Remove(path);
                    continue;
                }
                long size = IWorkFormats.GetContentLength(path);
                var lastWrite = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : Directory.GetLastWriteTimeUtc(path);
                if (size != p.Size || lastWrite != p.LastWrite)
                {
                    p.Size = size;
                    p.LastWrite = lastWrite;
                    p.ChangedAtUtc = now;
                    continue;
                }
                if (size <= 0 || now - p.ChangedAtUtc < StableFor || IsLocked(path))
                    continue;
                _pending.Remove(path);
                _seen.Add(path);
                _reportedStems.Add(Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path)));
                ready.Add(path);
            }
        }
        if (ready.Count == 0)
            return;
        StatusChanged?.Invoke(this, $"Detected {ready.Count} new file(s).");
        FilesDetected?.Invoke(this, ready);
    }

    /// <summary>On Windows a copy in progress holds the file open for writing.</summary>
    private static bool IsLocked(string path)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
