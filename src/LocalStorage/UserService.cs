/*
 * Keeps a local cache of users so the app can authenticate and look up user details without the
 * server. Login checks the typed password against the stored hash. On success it upgrades a legacy
 * unsalted SHA-256 hash to salted PBKDF2, then refuses deactivated accounts and installs whose
 * last stamped server contact is too old. UpdateUser writes the credentials and profile of one
 * user, while SetUsers and ApplyDelta mirror server user lists into the cache without touching
 * stored passwords or tokens. Rows those two create get an empty password, which no hash ever
 * matches, so they cannot log in until UpdateUser stores one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using ObriZa.Api;
using ObriZa.DB;
using ObriZa.Diagnostics;
using ObriZa.Entities;
using Newtonsoft.Json;
using XSystem.Security.Cryptography;

namespace ObriZa.LocalStorage;

internal class UserService
{
    /// <summary>
    /// Offline login stays allowed while the last stamp is at most this many days old; the check
    /// uses fractional TotalDays, so 5.01 days already counts as expired.
    /// </summary>
    private const int MaxOfflineDays = 5;

    /// <summary>
    /// Stored hashes look like "pbkdf2$&lt;iterations&gt;$&lt;base64 salt&gt;$&lt;base64 key&gt;",
    /// and only this prefix tells them apart from legacy SHA-256 hashes.
    /// </summary>
    private const string PasswordHashPrefix = "pbkdf2$";
    /// <summary>
    /// The count is written into each hash, so changing it affects only passwords hashed
    /// afterwards; older hashes still verify with their own stored count.
    /// </summary>
    private const int PasswordHashIterations = 600000;
    private const int PasswordSaltSize = 16;
    private const int PasswordKeySize = 32;

    /// <summary>
    /// Writes UTC in round-trip "o" format so IsOfflineExpired can parse it back as UTC; each call
    /// restarts the offline window.
    /// </summary>
    public static void StampOnlineActivity()
    {
        ConfigService.SetByKey("lastOnlineActivity", "dateTime", System.DateTime.UtcNow.ToString("o"));
    }

    public static bool IsOfflineExpired()
    {
        var marker = ConfigService.GetByKey("lastOnlineActivity");
        if (marker == null)
        {
            // No marker yet: this install has never recorded server contact,
            // so offline login is treated as expired.
            return true;
        }

        // RoundtripKind keeps the UTC kind from the stamp's suffix, so subtracting it from UtcNow
        // is not shifted by the local time zone.
        if (!System.DateTime.TryParse(
                marker.Value,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var lastOnline))
        {
            // An unreadable stamp is handled like a missing one: offline login is refused.
            return true;
        }

        // Example: a stamp 6 days old gives 6 > 5, so it is expired; one exactly 5.0 days old is
        // still accepted.
        return (System.DateTime.UtcNow - lastOnline).TotalDays > MaxOfflineDays;
    }

    /// <summary>
    /// True if the local users cache has this user deactivated.
    /// </summary>
    public static bool IsDeactivatedLocally(string username)
    {
        using var context = LocalDb.Lease();
        var localUser = context.Users?.FirstOrDefault(u => u.Username == username);
        // An unknown username yields false, so only a cached row explicitly marked deactivated
        // returns true.
        return localUser?.IsDeactivated == true;
    }

    /// <summary>
    /// For an existing Id, a null password, signature or token keeps the stored value, but roles
    /// and project access are always overwritten, so null roles clears them. A new Id needs a
    /// password, otherwise nothing is saved.
    /// </summary>
    public static void UpdateUser(
        string username,
        string? password,
        byte[]? signatureImage,
        string id,
        string? lastToken,
        string? roles = null,
        bool canAccessAllProjects = false,
        List<string>? allowedProjectIds = null)
    {
        using var context = LocalDb.Lease();
        // A null list is stored as "[]", so readers always get back a list.
        var allowedIdsJson = JsonConvert.SerializeObject(allowedProjectIds ?? new List<string>());

        var user = context.Users?.FirstOrDefault(u => u.Id == id);
        if (user != null)
        {
            bool usernameChanged = user.Username != username;
            // A new password gets a fresh salted PBKDF2 hash, and an existing stored hash is kept
            // unchanged.
            string passwordToSave = password != null ? HashPassword(password) : user.Password;
            byte[] signatureImageToSave = signatureImage ?? user.SignatureImage;
            string lastTokenToSave = lastToken ?? user.LastToken;

            // On a rename the old row is deleted and committed first, then a new row with the same
            // Id is added. Only the fields set below carry over, with CreatedAt copied from the
            // old row.
            if (usernameChanged)
            {
                var createdAtOld = user.CreatedAt;
                context.Users.Remove(user);
                context.SaveChanges();
                user = new UserLocal
                {
                    Id = id,
                    Username = username,
                    Password = passwordToSave,
                    SignatureImage = signatureImageToSave,
                    LastToken = lastTokenToSave,
                    CreatedAt = createdAtOld,
                    Roles = roles,
                    CanAccessAllProjects = canAccessAllProjects,
                    AllowedProjectIdsJson = allowedIdsJson
                };
                context.Users.Add(user);
            }
            else
            {
                user.Username = username;
                user.Password = passwordToSave;
                user.SignatureImage = signatureImageToSave;
                user.LastToken = lastTokenToSave;
                user.Roles = roles;
                user.CanAccessAllProjects = canAccessAllProjects;
                user.AllowedProjectIdsJson = allowedIdsJson;
            }
        }
        else
        {
            // A new user cannot be created without a password; a message box is shown and the
            // method returns before SaveChanges.
            if (password == null)
            {
                MessageBox.Show("Wachtwoord is vereist voor nieuwe gebruiker.");
                return;
            }

            user = new UserLocal
            {
                Id = id,
                Username = username,
                Password = HashPassword(password),
                SignatureImage = signatureImage,
                LastToken = lastToken ?? "",
                CreatedAt = System.DateTime.Now,
                Roles = roles,
                CanAccessAllProjects = canAccessAllProjects,
                AllowedProjectIdsJson = allowedIdsJson
            };
            context.Add(user);
        }

        context.SaveChanges();
    }

    /// <summary>
    /// Empty or whitespace text, JSON null and malformed JSON all give an empty list, so callers
    /// never get null or an exception.
    /// </summary>
    private static List<string> DeserializeAllowedIds(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<string>();
        try { return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>(); }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Returns (cached token, user, code). A wrong password is checked before deactivation and
    /// expiry, so a deactivated account with a wrong password reports InvalidCredentials.
    /// </summary>
    public static (string?, User?, AuthErrorCode) Login(string username, string password)
    {
        using var context = LocalDb.Lease();
        var user = context.Users?.FirstOrDefault(u => u.Username == username);

        if (user == null)
            return (null, null, AuthErrorCode.InvalidCredentials);

        // A row with a null password, or a synced row with "", never verifies.
        if (user.Password != null && VerifyPassword(password, user.Password))
        {
            // A legacy hash is rehashed as soon as it verifies, even if the login is refused just
            // below for deactivation or expiry.
            if (!user.Password.StartsWith(PasswordHashPrefix, StringComparison.Ordinal))
            {
                user.Password = HashPassword(password);
                context.SaveChanges();
            }
            // A deactivated user must not log in, even offline.
            if (user.IsDeactivated)
                return (null, null, AuthErrorCode.AccountDeactivated);

            // Check offline expiry before handing out credentials.
            if (IsOfflineExpired())
                return (null, null, AuthErrorCode.OfflineExpired);

            // Username comes from the argument that matched the row, and the returned token is
            // whatever was last cached, which may be "".
            var loggedUser = new User
            {
                Id = user.Id,
                Username = username,
                SignatureImage = user.SignatureImage,
                Roles = user.Roles,
                CanAccessAllProjects = user.CanAccessAllProjects,
                AllowedProjectIds = DeserializeAllowedIds(user.AllowedProjectIdsJson)
            };

            return (user.LastToken, loggedUser, AuthErrorCode.NoError);
        }

        return (null, null, AuthErrorCode.InvalidCredentials);
    }

    public static List<User> GetAllUsers()
    {
        using (PerfMetrics.Measure("local.user.getall"))
        using (LocalDbContext localContext = LocalDb.Lease())
        {
            // ToList runs the query first, so the projection and DeserializeAllowedIds run in
            // memory. Unlike GetUser and Login, this copies IsDeactivated.
            List<User> list = localContext.Users?.ToList().Select((UserLocal ul) => new User
            {
                Id = ul.Id,
                Username = ul.Username,
                SignatureImage = ul.SignatureImage,
                Roles = ul.Roles,
                CanAccessAllProjects = ul.CanAccessAllProjects,
                AllowedProjectIds = DeserializeAllowedIds(ul.AllowedProjectIdsJson),
                IsDeactivated = ul.IsDeactivated
            }).ToList() ?? new List<User>();
            return list;
        }
    }

    /// <summary>
    /// Returns null when the Id is not cached; IsDeactivated is not copied into the result.
    /// </summary>
    public static User? GetUser(string userId)
    {
        using var context = LocalDb.Lease();
        var user = context.Users?.FirstOrDefault(u => u.Id == userId);
        if (user == null)
            return null;

        var returnedUser = new User
        {
            Id = user.Id,
            Username = user.Username,
            SignatureImage = user.SignatureImage,
            Roles = user.Roles,
            CanAccessAllProjects = user.CanAccessAllProjects,
            AllowedProjectIds = DeserializeAllowedIds(user.AllowedProjectIdsJson)
        };

        return returnedUser;
    }

    /// <summary>
    /// hasPendingChange always returns false, so remote values always win. The copy delegate never
    /// touches Password or LastToken, so cached credentials survive a sync.
    /// </summary>
    public static void ApplyDelta(List<User> changed, List<string> deletedIds)
    {
        using (PerfMetrics.Measure("local.user.applydelta"))
        using (var context = LocalDb.Lease())
        {
            DeltaApply.Apply(
                context,
                context.Users.ToList(),
                changed,
                deletedIds,
                localId: l => l.Id,
                remoteId: r => r.Id,
                hasPendingChange: _ => false,   // server is authoritative
                copy: (l, r) =>
                {
                    l.Username = r.Username;
                    l.SignatureImage = r.SignatureImage;
                    l.Roles = r.Roles;
                    l.CanAccessAllProjects = r.CanAccessAllProjects;
                    l.AllowedProjectIdsJson = JsonConvert.SerializeObject(r.AllowedProjectIds ?? new List<string>());
                    l.IsDeactivated = r.IsDeactivated;
                },
                create: r => new UserLocal
                {
                    Id = r.Id,
                    Username = r.Username,
                    Password = "",
                    SignatureImage = r.SignatureImage,
                    Roles = r.Roles,
                    CanAccessAllProjects = r.CanAccessAllProjects,
                    AllowedProjectIdsJson = JsonConvert.SerializeObject(r.AllowedProjectIds ?? new List<string>()),
                    IsDeactivated = r.IsDeactivated,
                    CreatedAt = System.DateTime.Now
                });
        }
    }

    /// <summary>
    /// Full replacement: cached rows whose Id is missing from the list are removed, matching rows
    /// are updated in place with Password and LastToken kept, and unknown Ids are added. All of
    /// this is committed by one SaveChanges.
    /// </summary>
    public static void SetUsers(List<User> users)
    {
        using (PerfMetrics.Measure("local.user.setall.total"))
            {
                PerfMetrics.Observe("local.user.setall.incoming.count", users?.Count ?? 0);

                using LocalDbContext localContext = LocalDb.Lease();

                List<UserLocal> existingUsers = localContext.Users.ToList();

                // The query is deferred, so the removal set is computed when RemoveRange
                // enumerates it. Each local row is checked against the whole incoming list.
                var usersToRemove = existingUsers
                    .Where(localUser => !users.Any(incomingUser => incomingUser.Id == localUser.Id));
                localContext.RemoveRange(usersToRemove);

                foreach (User user in users)
                {
                    // Matches are looked up in the in-memory snapshot taken above, not in the
                    // context.
                    UserLocal localUser = existingUsers
                        .FirstOrDefault(localUser => localUser.Id == user.Id);
                    var allowedIdsJson = JsonConvert.SerializeObject(user.AllowedProjectIds ?? new System.Collections.Generic.List<string>());
                    if (localUser != null)
                    {
                        localUser.Username = user.Username;
                        localUser.SignatureImage = user.SignatureImage;
                        localUser.Roles = user.Roles;
                        localUser.CanAccessAllProjects = user.CanAccessAllProjects;
                        localUser.AllowedProjectIdsJson = allowedIdsJson;
                        localUser.IsDeactivated = user.IsDeactivated;

                        localContext.Update(localUser);
                    }
                    else
                    {
                        var newUser = new UserLocal
                        {
                            Id = user.Id,
                            Username = user.Username,
                            Password = "",
                            SignatureImage = user.SignatureImage,
                            Roles = user.Roles,
                            CanAccessAllProjects = user.CanAccessAllProjects,
                            AllowedProjectIdsJson = allowedIdsJson,
                            IsDeactivated = user.IsDeactivated,
                            CreatedAt = System.DateTime.Now
                        };

                        localContext.Add(newUser);
                    }
                }

                localContext.SaveChanges();
            }
    }

    private static bool VerifyPassword(string enteredPassword,
        string storedHashedPassword)
    {
        if (storedHashedPassword.StartsWith(PasswordHashPrefix, StringComparison.Ordinal))
        {
            // For "pbkdf2$600000$salt$key" the split gives four parts with parts[0] "pbkdf2";
            // base64 contains no '$', so any other count means a malformed hash.
            var parts = storedHashedPassword.Split('$');
            if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations) || iterations <= 0)
                return false;

            byte[] salt;
            byte[] expected;
            try
            {
                salt = Convert.FromBase64String(parts[2]);
                expected = Convert.FromBase64String(parts[3]);
            }
            catch (FormatException)
            {
                return false;
            }

            // The stored key length sets how many bytes to derive, so an empty key is rejected
            // rather than compared as zero bytes.
            if (expected.Length == 0)
                return false;

            byte[] actual = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                enteredPassword,
                salt,
                iterations,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                expected.Length);

            // FixedTimeEquals takes the same time wherever the bytes differ.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        // Legacy format: unsalted SHA-256 of the UTF-8 password, base64-encoded and compared as a
        // string.
        SHA256Managed hash = new SHA256Managed();
        byte[] enteredPasswordBytes = Encoding.UTF8.GetBytes(enteredPassword);
        byte[] hashedEnteredPassword = hash.ComputeHash(enteredPasswordBytes);

        string hashedEnteredPasswordBase64 = Convert.ToBase64String(hashedEnteredPassword);

        return hashedEnteredPasswordBase64 == storedHashedPassword;
    }

    private static string HashPassword(string password)
    {
        // A fresh random salt on each call means the same password gives a different string every
        // time.
        byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(PasswordSaltSize);

        byte[] hashedPassword = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            PasswordHashIterations,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            PasswordKeySize);

        // Example output: "pbkdf2$600000$" plus a 24-character base64 salt (16 bytes), "$", and a
        // 44-character base64 key (32 bytes).
        return PasswordHashPrefix + PasswordHashIterations + "$" +
               Convert.ToBase64String(salt) + "$" +
               Convert.ToBase64String(hashedPassword);
    }
}
