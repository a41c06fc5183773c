/*
 * Keeps one Data object, read from JSON when the instance is created, and shares it between all
 * callers. Every public method takes the same lock, reads or changes that object, and most changes
 * then write the whole object back through Save. Readers get shallow clones rather than the stored
 * entries. A PIN is set by SetPin and checked by CheckPin, which counts wrong tries and sets
 * NeedsSignIn at the limit; Remember clears that lock-out again. Save failures are only logged, so
 * the in-memory state can be ahead of the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Zalralix.NativeCore;
using Jalsavo.SeltaVex.Identity;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// The accounts this computer knows: every interactive sign-in is
/// remembered here (<c>accounts.json</c> in the application configuration
/// folder), so the Open database dialog can offer to continue with the
/// account Zalralix already used. A short PIN is optional, stored only as a
/// PBKDF2 hash, and guards nothing but that shortcut: the database
/// password is never stored. After too many wrong PIN entries the entry
/// is marked for a full sign-in.
/// </summary>
public sealed class AccountDirectory
{
    /// <summary>
    /// Root object written to the file; ActiveSubject is meant to match the Subject of one entry,
    /// or be null.
    /// </summary>
    public sealed class Data
    {
        public string? ActiveSubject { get; set; }

        public List<Entry> Accounts { get; set; } = [];
    }

    /// <summary>
    /// Entries are told apart by Subject alone, compared with ordinal ==, so subjects that differ
    /// only in case are separate accounts.
    /// </summary>
    public sealed class Entry
    {
        public string Subject { get; set; } = "";

        public string? Issuer { get; set; }

        public string? Name { get; set; }

        public string? GivenName { get; set; }

        public string? FamilyName { get; set; }

        public string? Email { get; set; }

        public bool EmailVerified { get; set; }

        /// <summary>The <c>group</c> claims of the last sign-in.</summary>
        public List<string> Groups { get; set; } = [];

        public string? Realm { get; set; }

        /// <summary>
        /// Computed from PinHash and kept out of the JSON, so after a reload only PinHash decides
        /// whether a PIN exists.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasPin => PinHash is not null;

        /// <summary>
        /// Base64 text of the 32-byte hash (44 characters); CheckPin needs both this and PinSalt to
        /// be set.
        /// </summary>
        public string? PinHash { get; set; }

        public string? PinSalt { get; set; }

        /// <summary>
        /// Reset to 0 by a correct PIN, SetPin, RemovePin and Remember.
        /// </summary>
        public int FailedPinAttempts { get; set; }

        /// <summary>Set once the failed-PIN quota is spent: the next use needs a real sign-in.</summary>
        public bool NeedsSignIn { get; set; }

        /// <summary>The database this account opened last.</summary>
        public string? LastDatabase { get; set; }

        /// <summary>
        /// Sort key for Accounts, newest first; refreshed by Remember and SetActive.
        /// </summary>
        public DateTimeOffset LastUsedUtc { get; set; }

        /// <summary>
        /// Groups is passed as the same list instance, not copied.
        /// </summary>
        public UserProfile ToProfile()
            => new()
            {
                Subject = Subject,
                Issuer = Issuer,
                Name = Name,
                GivenName = GivenName,
                FamilyName = FamilyName,
                Email = Email,
                EmailVerified = EmailVerified,
                Realm = Realm,
                Groups = Groups
            };

        /// <summary>
        /// Shallow copy: the Groups list is shared with the stored entry.
        /// </summary>
        public Entry Clone() => (Entry)MemberwiseClone();
    }

    /// <summary>PBKDF2(SHA-256), 100,000 rounds, a 256-bit hash over a 128-bit salt.</summary>
    private const int PinIterations = 100_000;

    private const int PinHashBytes = 32;

    private const int PinSaltBytes = 16;

    public string? ActiveSubject
    {
        get { lock (_lock) return _data.ActiveSubject; }
    }

    public IReadOnlyList<Entry> Accounts
    {
        get
        {
            // Sorting and cloning happen under the lock, and the result is a new list the caller
            // can walk without it.
            lock (_lock)
                return _data.Accounts.OrderByDescending(account => account.LastUsedUtc).Select(account => account.Clone()).ToList();
        }
    }

    public Entry? Get(string subject)
    {
        lock (_lock) return Find(subject)?.Clone();
    }

    /// <summary>Records the sign-in: the account is remembered and becomes the active one.</summary>
    public void Remember(UserProfile profile)
    {
        lock (_lock)
        {
            var account = Find(profile.Subject) ?? new Entry { Subject = profile.Subject };
            // The second lookup is null only when the first one created a new entry, so a new
            // account is added exactly once.
            if (Find(profile.Subject) is null)
                _data.Accounts.Add(account);
            account.Name = profile.Name;
            // Issuer keeps its old value when the profile has none, while the other fields are
            // overwritten even with null.
            account.Issuer = profile.Issuer ?? account.Issuer;
            account.GivenName = profile.GivenName;
            account.FamilyName = profile.FamilyName;
            account.Email = profile.Email;
            account.EmailVerified = profile.EmailVerified;
            account.Realm = profile.Realm;
            account.Groups = [.. profile.Groups];
            // A successful sign-in lifts a PIN lock-out and clears the count.
            account.NeedsSignIn = false;
            account.FailedPinAttempts = 0;
            account.LastUsedUtc = DateTimeOffset.UtcNow;
            Save();
        }
    }

    public void SetActive(string? subject)
    {
        lock (_lock)
        {
            // The subject is stored even when no entry matches; only a known entry gets its
            // timestamp refreshed.
            _data.ActiveSubject = subject;
            if (subject is not null && Find(subject) is { } account)
                account.LastUsedUtc = DateTimeOffset.UtcNow;
            Save();
        }
    }

    /// <summary>The stored grant was refused: the next use requires a real sign-in.</summary>
    public void MarkNeedsSignIn(string subject)
    {
        lock (_lock)
        {
            if (Find(subject) is { } account)
            {
                account.NeedsSignIn = true;
                if (_data.ActiveSubject == subject)
                    _data.ActiveSubject = null;
                Save();
            }
        }
    }

    public void Remove(string subject)
    {
        lock (_lock)
        {
            // Removes every entry with that subject; Save runs even if none matched.
            _data.Accounts.RemoveAll(account => account.Subject == subject);
            if (_data.ActiveSubject == subject) _data.ActiveSubject = null;
            Save();
        }
    }

    public void SetLastDatabase(string subject, string? vaultPath)
    {
        lock (_lock)
        {
            // Writes only when the path actually changes.
            if (Find(subject) is { } account && account.LastDatabase != vaultPath)
            {
                account.LastDatabase = vaultPath;
                Save();
            }
        }
    }

    public void SetPin(string subject, string pin)
    {
        // Checked before the lock: "0123" passes, "123" or "12a4" throw.
        if (!IsValidPin(pin)) throw new ArgumentException("The PIN must have 4 to 8 digits.", nameof(pin));
        lock (_lock)
        {
            if (Find(subject) is not { } account) throw new InvalidOperationException("Unknown account.");
            // A fresh salt per call makes the same PIN hash differently each time.
            var salt = RandomNumberGenerator.GetBytes(PinSaltBytes);
            account.PinSalt = Convert.ToBase64String(salt);
            account.PinHash = Convert.ToBase64String(HashPin(pin, salt));
            account.FailedPinAttempts = 0;
            Save();
        }
    }

    public void RemovePin(string subject)
    {
        lock (_lock)
        {
            if (Find(subject) is { } account)
            {
                account.PinHash = null;
                account.PinSalt = null;
                account.FailedPinAttempts = 0;
                Save();
            }
        }
    }

    public PinCheck CheckPin(string subject, string pin, int maximumFailedAttempts)
    {
        lock (_lock)
        {
            // A missing account, or one without both hash and salt, answers NoPin.
            if (Find(subject) is not { PinHash: { } expected, PinSalt: { } saltBase64 } account)
                return PinCheck.NoPin;
            // Checked before hashing, so a locked entry rejects even the right PIN until Remember
            // clears NeedsSignIn.
            if (account.NeedsSignIn)
                return PinCheck.LockedOut;
            var salt = Convert.FromBase64String(saltBase64);
            var actual = HashPin(pin, salt);
            // Compares in constant time regardless of where the bytes first differ.
            if (CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(expected), actual))
            {
                account.FailedPinAttempts = 0;
                Save();
                return PinCheck.Correct;
            }

            account.FailedPinAttempts++;
            // With a limit of 3, the first two wrong PINs return Wrong and the third returns
            // LockedOut; a limit of 1 or less locks on the first miss.
            if (account.FailedPinAttempts >= maximumFailedAttempts)
                account.NeedsSignIn = true;
            Save();
            return account.NeedsSignIn ? PinCheck.LockedOut : PinCheck.Wrong;
        }
    }

    public enum PinCheck { Correct, Wrong, LockedOut, NoPin }

    /// <summary>
    /// char.IsAsciiDigit accepts only '0' to '9', so other Unicode digits are rejected.
    /// </summary>
    public static bool IsValidPin(string pin)
        => pin.Length is >= 4 and <= 8 && pin.All(char.IsAsciiDigit);

    private static byte[] HashPin(string pin, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(pin, salt, PinIterations, HashAlgorithmName.SHA256, PinHashBytes);

    private Entry? Find(string subject)
        => _data.Accounts.FirstOrDefault(account => account.Subject == subject);

    /// <summary>
    /// Any read or parse error yields an empty Data, and the next Save then overwrites the file
    /// with it.
    /// </summary>
    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize(File.ReadAllText(FilePath), AccountDirectoryJsonContext.Default.Data) ?? new Data();
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not read the remembered accounts from {Path}", FilePath);
        }

        return new Data();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a temporary file and moving it over the target means a failure mid-write
            // leaves the previous file whole.
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_data, AccountDirectoryJsonContext.Default.Data));
            File.Move(temporary, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            RLog.Warning(ex, "Could not persist the remembered accounts to {Path}", FilePath);
        }
    }

    private static readonly string FilePath = Path.Combine(Constants.ApplicationConfigPath, "accounts.json");

    private readonly Lock _lock = new();
    /// <summary>
    /// Runs Load once when the instance is constructed; the file is never reread afterwards.
    /// </summary>
    private readonly Data _data = Load();
}
