namespace XDecoration.Core.Package;

/// <summary>
/// Alle versieringen: de ingebouwde naast de programma's en de eigen versieringen van de
/// gebruiker, als .xdeco-bestand of als map met manifest.json.
/// </summary>
public sealed class PackageLibrary : IDisposable
{
    /// <summary>De eigen versieringen van de gebruiker.</summary>
    public static string UserFolder => Path.Combine(CoreLog.Folder, "Versieringen");

    /// <summary>De versieringen die naast de programma's worden meegeleverd.</summary>
    public static string BuiltInFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Versieringen");

    private readonly List<DecorationPackage> _all = [];
    private FileSystemWatcher? _watcher;
    private System.Threading.Timer? _delay;

    /// <summary>De bibliotheek is na een wijziging in <see cref="UserFolder"/> opnieuw geladen (op de UI-thread).</summary>
    public event Action? Changed;

    public IReadOnlyList<DecorationPackage> All => _all;

    /// <summary>Eerst de ingebouwde, dan de eigen versieringen, elk op naam.</summary>
    public IEnumerable<DecorationPackage> Sorted => _all
        .OrderBy(p => !p.IsBuiltIn)
        .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase);

    public DecorationPackage? Get(string id) => _all.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Laadt alles opnieuw; een eigen versiering met de id van een ingebouwde vervangt die. Een
    /// bestand dat niet laadt, wordt gelogd en overgeslagen.
    /// </summary>
    public void Reload()
    {
        var found = new Dictionary<string, DecorationPackage>();
        foreach (var (folder, builtIn) in new[] { (BuiltInFolder, true), (UserFolder, false) })
        {
            if (!Directory.Exists(folder)) continue;
            var paths = Directory.GetFiles(folder, "*" + DecorationPackage.Extension)
                .Concat(Directory.GetDirectories(folder).Where(d => File.Exists(Path.Combine(d, "manifest.json"))));
            foreach (var path in paths.OrderBy(p => p, StringComparer.Ordinal))
            {
                try
                {
                    var pkg = DecorationPackage.Load(path);
                    pkg.IsBuiltIn = builtIn;
                    if (found.Remove(pkg.Id, out var replaced)) replaced.Dispose();
                    found[pkg.Id] = pkg;
                }
                catch (Exception ex) { CoreLog.Error("Versiering laden mislukt: " + path, ex); }
            }
        }
        var old = _all.ToList();
        _all.Clear();
        _all.AddRange(found.Values);
        foreach (var p in old) p.Dispose();
    }

    /// <summary>Let op wijzigingen in <see cref="UserFolder"/>: herladen en <see cref="Changed"/> op de UI-thread.</summary>
    public void Watch()
    {
        Directory.CreateDirectory(UserFolder);
        var ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Een bestand dat gekopieerd wordt, geeft een reeks meldingen: pas na een korte stilte herladen.
        _delay = new System.Threading.Timer(_ => ui.Post(_ =>
        {
            if (_watcher is null) return;
            Reload();
            Changed?.Invoke();
        }, null));
        _watcher = new FileSystemWatcher(UserFolder) { IncludeSubdirectories = true };
        FileSystemEventHandler later = (_, _) => _delay?.Change(400, Timeout.Infinite);
        _watcher.Created += later;
        _watcher.Changed += later;
        _watcher.Deleted += later;
        _watcher.Renamed += (s, e) => later(s, e);
        _watcher.EnableRaisingEvents = true;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _watcher = null;
        _delay?.Dispose();
        foreach (var p in _all) p.Dispose();
        _all.Clear();
    }
}
