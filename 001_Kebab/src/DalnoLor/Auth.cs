/*
 * Keeps one JSON file under the data directory with a bearer token and a salted PBKDF2 password
 * hash, and throttles failed logins per remote address in memory. Init must run first: it sets the
 * file path that every other file method uses, stores a given token or makes a random one, and
 * seeds credentials from Config when no hash is stored. Each read goes back to disk through
 * LoadAuth, and each change loads, edits and saves the whole file, so nothing is cached. The
 * throttle is a process-wide dictionary of per-address counters, and each counter is locked on its
 * own while it is read or changed.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>
/// Bearer token + PBKDF2 password credentials + brute-force login throttle.
/// Auth file at &lt;dataDir&gt;/auth.json.
/// </summary>
internal static class Auth
{
    /// <summary>
    /// Seconds; a failure more than 60 seconds after the first failure of the current run starts a
    /// new count.
    /// </summary>
    private const int FailWindow = 60;
    private const int FailThreshold = 3;
    private const int LockoutSeconds = 60;

    /// <summary>
    /// Null until Init sets it, and the load and save methods use it with the null-forgiving
    /// operator, so Init must run before them.
    /// </summary>
    public static string? AuthFilePath { get; private set; }

    public static void Init(string dataDir, string? explicitToken)
    {
        AuthFilePath = Path.Combine(dataDir, "auth.json");
        // A missing or unreadable file gives a new AuthFile with an empty token.
        AuthFile a = LoadAuth() ?? new AuthFile();
        // A supplied token always replaces the stored one; without one, the stored token is kept,
        // and a new one is made only when it is empty.
        if (!string.IsNullOrEmpty(explicitToken))
        {
            a.Token = explicitToken!;
            SaveAuth(a);
        }
        else if (string.IsNullOrEmpty(a.Token))
        {
            a.Token = NewToken();
            SaveAuth(a);
        }

        // Reads the file again after the possible save, and seeds the default user when there are
        // no credentials or the hash is empty.
        AuthFile? cur = Auth.LoadAuth();
        if (cur?.Creds == null || string.IsNullOrEmpty(cur.Creds.PasswordHash))
        {
            SetCredentials(Config.DefaultUser, Config.DefaultPass);
            Console.WriteLine($"[dalnolor] default credentials seeded (user={Config.DefaultUser}) — change via /api/auth/credentials");
        }
    }

    public static AuthFile? LoadAuth()
    {
        // Any read or JSON error is swallowed and returns null, like a missing file, so callers
        // start from a new AuthFile and the next save overwrites the bad file.
        try
        {
            if (File.Exists(AuthFilePath!))
            {
                return JsonSerializer.Deserialize<AuthFile>(File.ReadAllText(AuthFilePath!));
            }
        }
        catch { }

        return null;
    }

    public static void SaveAuth(AuthFile a)
    {
        // Creates the directory so that the first save works on a fresh data directory.
        Directory.CreateDirectory(Path.GetDirectoryName(AuthFilePath!)!);
        File.WriteAllText(AuthFilePath!, JsonSerializer.Serialize(a, JsonFile.Indented));
    }

    public static string CurrentToken() => Auth.LoadAuth()?.Token ?? "";

    public static void SetToken(string token)
    {
        // The input is trimmed, so a token that is only whitespace counts as empty and is
        // rejected.
        string t = Norm(token);
        if (string.IsNullOrEmpty(t))
        {
            throw new ArgumentException("token is required", nameof(token));
        }

        AuthFile a = Auth.LoadAuth() ?? new AuthFile();
        a.Token = t;
        SaveAuth(a);
    }

    public static bool VerifyPassword(string username, string password)
    {
        AuthFile? a = Auth.LoadAuth();
        if (a?.Creds == null)
        {
            return false;
        }

        // The username must match exactly, case included.
        if (!string.Equals(a.Creds.Username, username, StringComparison.Ordinal))
        {
            return false;
        }

        // The password is hashed again with the stored salt, and FixedTimeEquals compares the
        // bytes in time that does not depend on where they first differ.
        string h = HashPassword(password, a.Creds.Salt);
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(h), Convert.FromHexString(a.Creds.PasswordHash));
    }

    public static void SetCredentials(string username, string password)
    {
        AuthFile a = Auth.LoadAuth() ?? new AuthFile();
        // Each call makes a new 16-byte salt, so setting the same password twice stores two
        // different hashes.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        string saltHex = Convert.ToHexString(salt);
        a.Creds = new Credentials { Username = username, Salt = saltHex, PasswordHash = HashPassword(password, saltHex) };
        SaveAuth(a);
    }

    /// <summary>
    /// A null or blank argument makes a random token; the method returns the token that was
    /// actually stored.
    /// </summary>
    public static string ResetToken(string? token = null)
    {
        string t = Norm(token);
        if (string.IsNullOrEmpty(t))
        {
            t = NewToken();
        }

        Auth.SetToken(t);
        return t;
    }

    private static string Norm(string? s) => (s ?? "").Trim();

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters.
    /// </summary>
    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 and 100000 iterations gives 32 bytes, returned as 64 uppercase hex
    /// characters; a null password is hashed as empty.
    /// </summary>
    private static string HashPassword(string password, string saltHex)
    {
        using var p = new Rfc2898DeriveBytes(
            password ?? "", Convert.FromHexString(saltHex ?? ""),
            iterations: 100000, hashAlgorithm: HashAlgorithmName.SHA256);
        return Convert.ToHexString(p.GetBytes(32));
    }

    // --- login throttle -----------------------------------------------------

    private sealed class FailState
    {
        /// <summary>
        /// Failures counted in the current window.
        /// </summary>
        public int Count;
        public long FirstFailUnix;
        public long LockedUntilUnix;
    }

    /// <summary>
    /// Keyed by remote address; nothing in the login path removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, FailState> Failures = new();

    /// <summary>
    /// The first element is true only for a successful attempt made outside a lockout; while
    /// locked, even a correct attempt returns false with the seconds left and clears nothing.
    /// </summary>
    public static (bool locked, int retryAfterSeconds, string reason) RegisterAttempt(string? remoteAddr, bool success)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Null or empty addresses all share the "anon" bucket.
        string key = string.IsNullOrEmpty(remoteAddr) ? "anon" : remoteAddr!;
        FailState st = Failures.GetOrAdd(key, _ => new FailState());
        lock (st)
        {
            if (st.LockedUntilUnix > now)
            {
                return (false, (int)(st.LockedUntilUnix - now), "locked");
            }

            if (success)
            {
                st.Count = 0;
                st.FirstFailUnix = 0;
                st.LockedUntilUnix = 0;
                return (true, 0, "");
            }

            // Example: a first failure at t=100 finds FirstFailUnix 0, so the count resets and the
            // window starts at 100; failures at 110 and 120 bring the count to 3 and lock until
            // 180; a call at 170 returns 10 seconds left; a failure at 200 is past the window and
            // counts as 1.
            if (now - st.FirstFailUnix > FailWindow)
            {
                st.Count = 0;
                st.FirstFailUnix = now;
            }

            st.Count++;
            if (st.FirstFailUnix == 0)
            {
                st.FirstFailUnix = now;
            }

            if (st.Count >= FailThreshold)
            {
                st.LockedUntilUnix = now + LockoutSeconds;
                return (false, LockoutSeconds, "locked");
            }

            return (false, 0, "fail");
        }
    }

    /// <summary>
    /// Only reads: it never adds an entry, and it reports true only while a lockout is still
    /// running.
    /// </summary>
    public static (bool locked, int retryAfterSeconds) CheckLock(string? remoteAddr)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        string key = string.IsNullOrEmpty(remoteAddr) ? "anon" : remoteAddr!;
        if (!Failures.TryGetValue(key, out FailState? st))
        {
            return (false, 0);
        }

        lock (st)
        {
            if (st.LockedUntilUnix > now)
            {
                return (true, (int)(st.LockedUntilUnix - now));
            }
        }

        return (false, 0);
    }

    /// <summary>Test-only helper: clear the per-IP brute-force state so an
    /// earlier test's failed login_password attempts (all clients share
    /// 127.0.0.1 in-process) can't leave a later valid login locked out.</summary>
    internal static void ClearLoginFailuresForTest() => Failures.Clear();

    /// <summary>
    /// JSON shape of auth.json, with the keys "token" and "credentials".
    /// </summary>
    public sealed class AuthFile
    {
        [JsonPropertyName("credentials")]
        public Credentials? Creds { get; set; }

        [JsonPropertyName("token")]
        public string Token { get; set; } = "";
    }

    /// <summary>
    /// Salt and PasswordHash are hex strings, 32 and 64 characters when written by SetCredentials.
    /// </summary>
    public sealed class Credentials
    {
        [JsonPropertyName("username")]
        public string Username { get; set; } = "";

        [JsonPropertyName("salt")]
        public string Salt { get; set; } = "";

        [JsonPropertyName("passwordHash")]
        public string PasswordHash { get; set; } = "";
    }
}
