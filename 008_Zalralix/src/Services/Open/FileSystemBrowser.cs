namespace Zalralix.Services.Open;

/// <summary>Lists one folder for the import browser.</summary>
public sealed class FileSystemBrowser
(
    INetworkShareProvider shares
)
{
    /// <summary>
    /// How long a listing may take before it is abandoned rather than left to fail whenever
    /// the network gives up, which on SMB is minutes. Generous on purpose: the point is
    /// bounded rather than fast.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds( 15 );

    /// <summary>
    /// The attributes Windows sets on a cloud placeholder whose content is not on disk yet;
    /// .NET does not name them.
    /// </summary>
    const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    /// <summary>
    /// Together with RecallOnOpen and Offline these mark a row as a placeholder, so opening it may
    /// start a download from the cloud.
    /// </summary>
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>Applied to every call so the import window cannot hang forever on a slow SMB server.</summary>
    public TimeSpan Timeout { get; init; } = DefaultTimeout;

    /// <summary>Named starting points: user folders, cloud roots, volumes and network drives.</summary>
    public IReadOnlyList<Place> Places()
    {
        // Order matters: when DistinctBy meets two places with the same path, the first one is
        // kept. A Documents folder redirected into OneDrive therefore stays Documents and does not
        // show up again as a cloud root.
        var places = new List<Place>();
        string home = Environment.GetFolderPath( Environment.SpecialFolder.UserProfile );

        // The home folder keeps its own name. The other user folders get a null name, so AddFolder
        // uses the last segment of their path.
        AddFolder( places, home, Path.GetFileName( home ), PlaceKind.Home );
        AddFolder( places, Environment.GetFolderPath( Environment.SpecialFolder.DesktopDirectory ), null,
            PlaceKind.Desktop );
        AddFolder( places, Environment.GetFolderPath( Environment.SpecialFolder.MyDocuments ), null,
            PlaceKind.Documents );
        // Downloads is taken as a child of home. A Downloads folder moved somewhere else is not
        // found, and it is skipped if this path does not exist.
        AddFolder( places, Path.Combine( home, "Downloads" ), null, PlaceKind.Downloads );
        AddFolder( places, Environment.GetFolderPath( Environment.SpecialFolder.MyPictures ), null,
            PlaceKind.Pictures );

        foreach ( (string root, string name) in CloudRoots( home ) )
            AddFolder( places, root, name, PlaceKind.Cloud );

        foreach ( Place drive in Drives() )
            places.Add( drive );

        // Normalize makes "C:\Users\x" and "C:\Users\x\" compare as one path. The comparison
        // ignores case, which matches Windows paths.
        return places
            .DistinctBy(p => Normalize(p.Path), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lists <paramref name="path" />, giving up once <see cref="Timeout"/> has passed.
    /// On a bare server it lists the server's shares.
    /// </summary>
    public async Task<FolderListing> List( string path, bool includeHidden = false,
        CancellationToken cancellationToken = default )
    {
        if ( string.IsNullOrWhiteSpace( path ) )
            return FolderListing.Failed( path, ListingProblem.NotFound );

        // The linked source fires on the caller's cancellation and on the time limit alike. The
        // filter below tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
        timeout.CancelAfter( Timeout );

        // Task.Run moves the blocking enumeration off the caller's thread. WaitAsync lets this
        // method return at the deadline even though the work may still be stuck inside a system
        // call and run on after it.
        var work = Task.Run( () => ListNow( path, includeHidden, timeout.Token ), timeout.Token );
        try
        {
            // A cancel by the caller falls outside the filter and reaches the caller as
            // OperationCanceledException. Only the timeout turns into a TimedOut listing.
            return await work.WaitAsync( timeout.Token );
        }
        catch ( OperationCanceledException ) when ( !cancellationToken.IsCancellationRequested )
        {
            return FolderListing.Failed( path, ListingProblem.TimedOut );
        }
    }

    /// <summary>What resolving <paramref name="path" /> finds, paying a bounded round trip for it.</summary>
    public async Task<EntryKind?> Probe( string path, CancellationToken cancellationToken = default )
    {
        // Same deadline rule as List: a timeout gives null, the same answer as a path that does
        // not exist.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource( cancellationToken );
        timeout.CancelAfter( Timeout );

        try
        {
            // The server-root check comes first, because Directory.Exists is false for a bare
            // \\server.
            return await Task.Run( () => IsServerRoot( path )
                ? EntryKind.Share
                : Directory.Exists( path )
                    ? EntryKind.Folder
                    : File.Exists( path )
                        ? EntryKind.File
                        : ( EntryKind? )null, timeout.Token ).WaitAsync( timeout.Token );
        }
        catch ( OperationCanceledException ) when ( !cancellationToken.IsCancellationRequested )
        {
            return null;
        }
    }

    /// <summary>The folder above <paramref name="path" />, or null at a drive root or server root.</summary>
    public static string? Parent( string path )
    {
        // Parent("\\srv\share") gives "\\srv". Parent("\\srv") gives null. For "C:\"
        // GetDirectoryName returns null, so a drive root has no parent.
        string normalized = Trim(path);
        if ( IsServerRoot(normalized) )
            return null;
        if ( IsShareRoot(normalized) )
            return normalized[ ..normalized.LastIndexOf('\\') ];

        string? up = Path.GetDirectoryName(normalized);
        return string.IsNullOrEmpty(up) ? null : up;
    }

    /// <summary>
    /// Root first, each with the path up to and including it, so the location bar can
    /// render the segments left to right and jump to any of them.
    /// </summary>
    public static IReadOnlyList<(string Name, string Path)> Segments( string path )
    {
        var segments = new List<(string Name, string Path)>();

        // The walk goes up through Parent, so "\\srv\share\a" yields "\\srv\share\a", then
        // "\\srv\share", then "\\srv". Inserting at index 0 puts the root first.
        for ( string? current = Trim(path); !string.IsNullOrEmpty(current); current = Parent(current) )
        {
            string name = IsServerRoot(current)
                ? current
                : IsShareRoot(current)
                    ? current[( current.LastIndexOf('\\') + 1 )..]
                    : Path.GetFileName(current);

            // A drive root such as "C:\" has an empty file name, so the whole root is shown as its
            // label.
            if ( string.IsNullOrEmpty(name) )
                name = current;

            // A "C:" segment gets its separator back, so jumping to it opens the root and not the
            // drive's current folder.
            segments.Insert(0,
                (name, current.Length == 2 && current[ 1 ] == ':'
                    ? $"{current}{Path.DirectorySeparatorChar}"
                    : current));

            // Stops before Parent returns null, so the loop condition never sees null.
            if ( Parent(current) == null )
                break;
        }

        return segments;
    }

    /// <summary>True for a bare <c>\\server</c>, which is a real UNC path but holds no files.</summary>
    public static bool IsServerRoot( string path )
    {
        string trimmed = Trim(path);
        // "\\srv" is true. "\\" on its own and "\\srv\share" are false. Off Windows this is always
        // false.
        return OperatingSystem.IsWindows() && trimmed.StartsWith(@"\\", StringComparison.Ordinal) &&
               trimmed.Length > 2 && trimmed.IndexOf('\\', 2) < 0;
    }

    /// <summary>True for a bare <c>\\server\share</c>.</summary>
    public static bool IsShareRoot( string path )
    {
        string trimmed = Trim(path);
        if ( !OperatingSystem.IsWindows() || !trimmed.StartsWith(@"\\", StringComparison.Ordinal) )
            return false;

        // Two names and nothing more: the server, then the share.
        return trimmed[ 2.. ].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length == 2;
    }

    /// <summary>
    /// True for a network path in either separator, since a path typed by hand very often
    /// uses forward slashes and Windows resolves both.
    /// </summary>
    public static bool IsNetworkPath( string path ) =>
        path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary><c>\\server</c> from <c>\\server\share\folder</c>, or null for a path that is not UNC.</summary>
    public static string? Server( string path )
    {
        // Only backslash UNC is recognised here; forward-slash input is expected to have gone
        // through NormalizeInput first.
        if ( !path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length < 3 )
            return null;

        int slash = path.IndexOf('\\', 2);
        return slash < 0 ? Trim(path) : path[ ..slash ];
    }

    /// <summary>
    /// Turns what the user typed into something the shell and the provider both accept:
    /// surrounding quotes that Explorer's copy paths produce, a pasted <c>file:</c> URL,
    /// forward-slash UNC, and an unexpanded <c>~</c>. Relative input is passed through.
    /// </summary>
    public static string NormalizeInput( string input )
    {
        // Removes whitespace, then quotes, then whitespace again, so input like ' "C:\x" ' ends up
        // as C:\x.
        string trimmed = input.Trim().Trim('"', '\'').Trim();

        if ( trimmed.StartsWith("file:", StringComparison.OrdinalIgnoreCase) &&
            Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.IsFile )
        {
            // A file URL with a host becomes \\host\path, with escapes such as %20 decoded. A
            // local file URL becomes its LocalPath.
            trimmed = uri.IsUnc
                ? @"\\" + uri.Host + Uri.UnescapeDataString(uri.AbsolutePath).Replace('/', '\\')
                : uri.LocalPath;
        }

        if ( OperatingSystem.IsWindows() && trimmed.StartsWith("//", StringComparison.Ordinal) )
            trimmed = trimmed.Replace('/', '\\');

        // "~" on its own, or "~/" or "~\" followed by more, is expanded. A form like "~user" is
        // left as typed. In "~/a/b" the text after the first two characters is joined onto the
        // home folder.
        if ( trimmed == "~" || trimmed.StartsWith("~/", StringComparison.Ordinal) ||
            trimmed.StartsWith(@"~\", StringComparison.Ordinal) )
        {
            trimmed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                trimmed.Length > 2 ? trimmed[ 2.. ] : "");
        }

        // A drive path has to keep its separator: C: is the drive's current folder, not its root.
        if ( OperatingSystem.IsWindows() && trimmed.Length == 2 && trimmed[ 1 ] == ':' )
            trimmed = $"{trimmed}{Path.DirectorySeparatorChar}";

        // Paths of three characters or fewer are left alone, so "C:\" and "\\s" are not trimmed.
        if ( trimmed.Length > 3 )
            trimmed = Trim(trimmed);

        return trimmed;
    }

    FolderListing ListNow( string path, bool includeHidden, CancellationToken cancellationToken )
    {
        // A bare server holds no files; its shares come from the share provider.
        if ( IsServerRoot(path) )
        {
            string server = Trim(path);

            try
            {
                // The share provider expects the server name without the leading backslashes.
                var names = shares.Shares(server[2..]);
                // No shares at all is reported as unreachable, the same as a failed lookup.
                if ( names.Count == 0 )
                    return FolderListing.Failed(server, ListingProblem.Unreachable);

                return new FolderListing(server,
                    names.Order(StringComparer.OrdinalIgnoreCase)
                        .Select(share => new FileEntry(server + @"\" + share, share, EntryKind.Share, null, null,
                            false, false))
                        .ToList());
            }
            catch ( Exception ex )
            {
                return FolderListing.Failed(server, ListingProblem.Unreachable, ex.Message);
            }
        }

        try
        {
            var info = new DirectoryInfo(path);

            // A file reads as a missing folder; a missing network folder most likely means
            // the server cannot be reached.
            if ( !info.Exists )
                return FolderListing.Failed(path,
                    File.Exists(path)
                        ? ListingProblem.NotFound
                        : IsNetworkPath(path) ? ListingProblem.Unreachable : ListingProblem.NotFound);

            var entries = new List<FileEntry>();
            // IgnoreInaccessible is false, so a denied folder throws. AccessDenied is then
            // reported and the listing is not shown as empty. AttributesToSkip is None, so hidden
            // entries arrive and the includeHidden rule can decide.
            foreach ( FileSystemInfo entry in info.EnumerateFileSystemInfos("*",
                         new EnumerationOptions
                         {
                             IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None,
                             RecurseSubdirectories = false
                         }) )
            {
                // The token is checked on every entry, so enumeration that is still running after
                // the timeout stops at the next item.
                cancellationToken.ThrowIfCancellationRequested();

                // Dot files count as hidden as well, which is the rule off Windows.
                FileAttributes attributes = entry.Attributes;
                bool hidden = ( attributes & ( FileAttributes.Hidden | FileAttributes.System ) ) != 0 ||
                              entry.Name.StartsWith('.');

                if ( hidden && !includeHidden )
                    continue;

                bool placeholder = ( attributes &
                                   ( RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline ) ) != 0;

                // Only folders are checked for a dataset, and LooksLikeDataset makes two or three
                // existence calls per folder.
                entries.Add(entry is DirectoryInfo folder
                    ? new FileEntry(folder.FullName, folder.Name, EntryKind.Folder, null,
                        SafeTime(folder), hidden, placeholder, ImportDatasets.LooksLikeDataset(folder.FullName))
                    : new FileEntry(entry.FullName, entry.Name, EntryKind.File, ( (FileInfo)entry ).Length,
                        SafeTime(entry), hidden, placeholder));
            }

            return new FolderListing(info.FullName, entries);
        }
        catch ( UnauthorizedAccessException ex )
        {
            return FolderListing.Failed(path, ListingProblem.AccessDenied, ex.Message);
        }
        catch ( Exception ex ) when ( ex is IOException or System.Security.SecurityException )
        {
            // A dead UNC path lands here. There is no separate exception type for it, but
            // the path says what it is.
            return FolderListing.Failed(path, IsNetworkPath(path) ? ListingProblem.Unreachable : ListingProblem.NotFound,
                ex.Message);
        }
    }

    /// <summary>A metadata read can fail on a moved or offline item; show no time rather than fail the row.</summary>
    static DateTime? SafeTime( FileSystemInfo info )
    {
        try
        {
            // On a live FileSystemInfo this read can touch the disk or network again.
            return info.LastWriteTime;
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            return null;
        }
    }

    static void AddFolder( List<Place> places, string path, string? name, PlaceKind kind )
    {
        // Folders that are missing, such as Pictures never created, produce no place.
        if ( string.IsNullOrEmpty(path) || !Directory.Exists(path) )
            return;

        places.Add(new Place(path, name ?? Path.GetFileName(Trim(path)), kind));
    }

    /// <summary>
    /// OneDrive sets an environment variable per account, so a personal and a work account
    /// each appear under their own names. On macOS the cloud providers' folders under
    /// Library/CloudStorage are added as well.
    /// </summary>
    static IEnumerable<(string Path, string Name)> CloudRoots( string home )
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // OneDrive and OneDriveConsumer often point to the same folder; the seen set keeps only
        // the first, so a personal account listed under both appears once.
        foreach ( string variable in new[] { "OneDriveCommercial", "OneDrive", "OneDriveConsumer" } )
        {
            string? root = Environment.GetEnvironmentVariable(variable);
            if ( !string.IsNullOrEmpty(root) && seen.Add(Normalize(root)) )
                yield return (root, Path.GetFileName(Trim(root)));
        }

        string cloudStorage = Path.Combine(home, "Library", "CloudStorage");
        // Off macOS the check stops here, after the environment roots.
        if ( !OperatingSystem.IsMacOS() || !Directory.Exists(cloudStorage) )
            yield break;

        foreach ( string root in SafeDirectories(cloudStorage) )
            if ( seen.Add(Normalize(root)) )
                yield return (root, Path.GetFileName(root));
    }

    static IEnumerable<Place> Drives()
    {
        DriveInfo[] drives;
        // DriveInfo.GetDrives can fail as a whole; no drives are listed then, rather than failing
        // Places.
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            yield break;
        }

        foreach ( DriveInfo drive in drives )
        {
            Place? place = null;
            try
            {
                // Off Windows every mount is listed, most of them system mounts, so only the
                // root and the user volumes count as places.
                bool isVolume = OperatingSystem.IsWindows() ||
                                drive.RootDirectory.FullName.StartsWith("/Volumes/", StringComparison.Ordinal) ||
                                drive.RootDirectory.FullName.StartsWith("/media/", StringComparison.Ordinal) ||
                                drive.RootDirectory.FullName == "/";

                if ( !isVolume )
                    continue;

                PlaceKind kind = drive.DriveType switch
                {
                    DriveType.Removable => PlaceKind.RemovableDrive,
                    DriveType.Network => PlaceKind.NetworkDrive,
                    DriveType.CDRom => PlaceKind.OpticalDrive,
                    _ => PlaceKind.FixedDrive,
                };

                // Reading the label, format or sizes of a drive that is not ready throws, so only
                // ready drives get them. A removable drive that is not ready is left out.
                if ( drive.IsReady )
                {
                    string? label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel;
                    string name = OperatingSystem.IsWindows()
                        ? label == null ? drive.Name.TrimEnd('\\') : $"{label} ({drive.Name.TrimEnd('\\')})"
                        : drive.RootDirectory.FullName == "/" ? "/" : Path.GetFileName(Trim(drive.RootDirectory.FullName));

                    place = new Place(drive.RootDirectory.FullName, name, kind, drive.DriveFormat,
                        drive.AvailableFreeSpace, drive.TotalSize);
                }
                else if ( kind == PlaceKind.NetworkDrive )
                {
                    // A disconnected mapped drive is still listed, marked offline.
                    place = new Place(drive.RootDirectory.FullName, drive.Name.TrimEnd('\\'), kind,
                        "offline");
                }
            }
            catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
            {
                place = null;
            }

            if ( place != null )
                yield return place;
        }
    }

    static IEnumerable<string> SafeDirectories( string path )
    {
        try
        {
            // Returns full paths. An unreadable CloudStorage folder gives no cloud roots rather
            // than an error.
            return Directory.GetDirectories(path);
        }
        catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>A path without surrounding whitespace or trailing separators, for comparing paths.</summary>
    public static string Normalize( string path ) => Trim(path.Trim());

    /// <summary>Trims trailing separators so the same folder compares equal however it is typed, keeping drive roots intact.</summary>
    public static string Trim( string path )
    {
        // Inputs of one character, and three-character drive roots like "C:\", come back
        // unchanged.
        if ( path.Length <= 1 || ( path.Length == 3 && path[ 1 ] == ':' ) )
            return path;

        string trimmed = path.TrimEnd('\\', '/');
        // A path that is all separators, such as "/" or "\\", collapses to its first character, so
        // "/" stays the Unix root.
        return trimmed.Length switch
        {
            0 => path[ ..1 ],

            // "C:" after trimming means the drive root, and Windows treats "C:" as the
            // drive's current folder, so it has to keep its separator.
            2 when trimmed[ 1 ] == ':' => $"{trimmed}{Path.DirectorySeparatorChar}",

            _ => trimmed
        };
    }
}
