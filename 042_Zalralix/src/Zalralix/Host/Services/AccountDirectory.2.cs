using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalsavo.SeltaVex.Identity;
using Jalsavo.SeltaVex.Logger;

namespace Zalralix.Host.Services;

/// <summary>
/// More than one person signs in to Zalralix on the same computer. The identity library itself
/// stores only one session, so we keep a small PER-WINDOWS-USER directory of the accounts that
/// have signed in here before, each with its own refresh token in the OS credential store.
///
/// With one remembered account and no PIN nothing changes. Add more and a chooser appears
/// instead of the sign-in window. A PIN is only a shortcut for picking a remembered person from
/// a locked screen (hash with a random per person salt stored next to it); it is never needed to
/// start the app fresh, and it is never required at all for someone who remembers no one.
/// </summary>
public sealed class AccountDirectory
{
    /// <summary>
    /// Caps the directory size; Remember drops the least recently used account once a ninth one is
    /// added.
    /// </summary>
    private const int MaximumAccounts = 8;

    private static string Location => Path.Combine(RilNetSettings.UserDataFolderPath, "Accounts.json");

    /// <summary>
    /// Every read goes back to the file, so each property returns a fresh copy and changing it does
    /// not touch what is stored.
    /// </summary>
    public IReadOnlyList<Entry> Accounts => Load().Accounts;

    public string? ActiveSubject => Load().ActiveSubject;

    public Entry? Get(string subject) => Load().Accounts.FirstOrDefault(account => account.Subject == subject);

    /// <summary>Records (or refreshes) an account after a successful sign-in or restore.</summary>
    public void Remember(UserProfile profile)
    {
        // Reads, changes and writes the whole file with no lock, so two overlapping calls can lose
        // one of the updates.
        var state = Load();
        var existing = state.Accounts.FirstOrDefault(account => account.Subject == profile.Subject);

        // The PIN hash and salt carry over from the previous entry so signing in again keeps the
        // PIN, while NeedsSignIn is cleared and LastUsedUtc moves to now.
        var entry = new Entry
        {
            Subject = profile.Subject,
            DisplayName = profile.DisplayName,
            Email = profile.Email,
            Initials = profile.Initials,
            PinHash = existing?.PinHash,
            PinSalt = existing?.PinSalt,
            NeedsSignIn = false,
            LastUsedUtc = DateTimeOffset.UtcNow,
        };

        // Removing and then re-adding moves the account to the end and guarantees there is only
        // one entry per subject.
        state.Accounts.RemoveAll(account => account.Subject == profile.Subject);
        state.Accounts.Add(entry);

        if (state.Accounts.Count > MaximumAccounts)
        {
            // The entry just added has the newest timestamp, so the evicted entry is always an
            // older one, possibly the active subject.
            var evicted = state.Accounts.OrderBy(account => account.LastUsedUtc).First();
            state.Accounts.Remove(evicted);
            Jalsavo.SeltaVex.Logger.RLog.Info("Remembered accounts reached {Limit}, oldest account cleared from this machine", MaximumAccounts);
        }

        Save(state);
    }

    public void SetActive(string? subject)
    {
        var state = Load();
        state.ActiveSubject = subject;
        Save(state);
    }

    /// <summary>The server refused the session of this account. Keep it in the chooser so the person can remember them again, but one click away from a fresh sign-in.</summary>
    public void MarkNeedsSignIn(string subject)
    {
        var state = Load();
        var entry = state.Accounts.FirstOrDefault(account => account.Subject == subject);

        if (entry != null)
        {
            entry.NeedsSignIn = true;
            Save(state);
        }
    }

    public void Remove(string subject)
    {
        var state = Load();
        state.Accounts.RemoveAll(account => account.Subject == subject);

        if (state.ActiveSubject == subject)
        {
            state.ActiveSubject = null;
        }

        Save(state);
    }

    public PinCheck CheckPin(string subject, string pin, int maximumAttempts)
    {
        var state = Load();
        var entry = state.Accounts.FirstOrDefault(account => account.Subject == subject);

        // An unknown subject, or an account with no PIN, counts as Correct, so the caller must
        // check first that the account exists.
        if (entry?.HasPin != true)
        {
            return PinCheck.Correct;
        }

        // The lockout check comes before the hash, so once locked even the right PIN is refused
        // until SetPin or RemovePin resets the counter.
        if (entry.FailedAttempts >= maximumAttempts)
        {
            return PinCheck.LockedOut;
        }

        var matches = PinHash(pin, entry.PinSalt!) == entry.PinHash;
        // Only a match resets the counter. Each miss is written straight away so a restart does
        // not clear it.
        entry.FailedAttempts = matches ? 0 : entry.FailedAttempts + 1;
        Save(state);

        return matches ? PinCheck.Correct : PinCheck.Wrong;
    }

    public void SetPin(string subject, string pin)
    {
        const int saltSize = 16;
        var salt = new byte[saltSize];
        // A new salt on every SetPin means the same PIN gives a different hash for each person and
        // each time it is set.
        RandomNumberGenerator.Fill(salt);
        var saltText = Convert.ToBase64String(salt);

        var state = Load();
        var entry = state.Accounts.FirstOrDefault(account => account.Subject == subject)
                    ?? throw new InvalidOperationException("Account is not remembered on this machine");

        entry.PinSalt = saltText;
        entry.PinHash = PinHash(pin, saltText);
        // Setting a new PIN also lifts any lockout.
        entry.FailedAttempts = 0;
        Save(state);
    }

    public void RemovePin(string subject)
    {
        var state = Load();
        var entry = state.Accounts.FirstOrDefault(account => account.Subject == subject);

        if (entry != null)
        {
            entry.PinHash = null;
            entry.PinSalt = null;
            entry.FailedAttempts = 0;
            Save(state);
        }
    }

    /// <summary>SHA-256 over the salt and the pin. Not a password store (the pin is four digits), just keeps the pin off the disk and makes guessing it the only way in.</summary>
    public static string PinHash(string pin, string saltText)
    {
        // The salt is expected as Base64, the way SetPin stores it; any other text makes
        // FromBase64String throw.
        var salt = Convert.FromBase64String(saltText);
        var bytes = Encoding.UTF8.GetBytes(pin);
        var material = new byte[salt.Length + bytes.Length];
        Buffer.BlockCopy(salt, 0, material, 0, salt.Length);
        Buffer.BlockCopy(bytes, 0, material, salt.Length, bytes.Length);
        var hash = SHA256.HashData(material);
        // Wipes the buffer that holds the PIN bytes. The pin string and the bytes array stay as
        // they are.
        Array.Clear(material);
        return Convert.ToBase64String(hash);
    }

    private static State Load()
    {
        try
        {
            if (File.Exists(Location))
            {
                // A missing, empty-literal or unreadable file all give an empty directory, and the
                // next Save then overwrites what was there.
                return JsonSerializer.Deserialize<State>(File.ReadAllText(Location)) ?? new State();
            }
        }
        catch (Exception e)
        {
            Jalsavo.SeltaVex.Logger.RLog.Warning(e, "Remembered accounts file could not be read at {Path}, starting empty", Location);
        }

        return new State();
    }

    private static void Save(State state)
    {
        var directory = Path.GetDirectoryName(Location);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Save is not wrapped in a try, so a failed write reaches the caller.
        File.WriteAllText(Location, JsonSerializer.Serialize(state));
    }

    /// <summary>One remembered account. The session itself lives in the credential store under the account's subject.</summary>
    public sealed class Entry
    {
        public string Subject { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Initials { get; set; } = "";
        public string? PinHash { get; set; }
        public string? PinSalt { get; set; }
        public bool NeedsSignIn { get; set; }
        public DateTimeOffset LastUsedUtc { get; set; }

        /// <summary>
        /// Not serialized; PinHash alone decides whether a PIN exists.
        /// </summary>
        [JsonIgnore]
        public bool HasPin => PinHash != null;

        public int FailedAttempts { get; set; }

        public UserProfile ToProfile() => new(Subject, DisplayName, Email, Initials);
    }

    private sealed class State
    {
        public List<Entry> Accounts { get; set; } = new();
        public string? ActiveSubject { get; set; }
    }

    public enum PinCheck
    {
        Correct,
        Wrong,
        LockedOut,
    }
}
