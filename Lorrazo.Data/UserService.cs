using Lorrazo.Contracts;

namespace Lorrazo.Data;

/// <summary>
/// Accounts, sign-in and the license agreement.
/// </summary>
public sealed class UserService(LorrazoDb db)
{
    /// <summary>The current EULA version. Bumping this sends everyone back through the agreement once.</summary>
    public const string EulaVersion = "v2.3";

    /// <summary>Five bad passwords in a row locks the account for a short while.</summary>
    public const int MaxAttempts = 5;
    /// <summary>
    /// Applies from the failed attempt that reaches MaxAttempts.
    /// </summary>
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(5);

    public bool AnyUsers() => db.Users.Any();

    /// <summary>
    /// Only the argument is trimmed. Create stores usernames trimmed, so both sides line up.
    /// </summary>
    public UserRow? Find(string username) => db.Users.FirstOrDefault(u => u.Username.ToLower() == username.Trim().ToLower());
    public List<UserRow> All() => db.Users.OrderBy(u => u.Username).ToList();

    /// <summary>Two-letter signature mark built from a first and last name. The caller may override it.</summary>
    public static string MakeInitials(string first, string last)
    {
        // An empty name gives default(char) and adds nothing. Example: "ada", "lovelace" gives
        // "AL", and "ada", "" gives "A".
        var f = first.Trim().FirstOrDefault();
        var l = last.Trim().FirstOrDefault();
        return ((f != default ? f.ToString() : "") + (l != default ? l.ToString() : "")).ToUpperInvariant();
    }

    public UserRow Create(string first, string last, string initials, string email,
                          string username, string password, Role role, bool active)
    {
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username is required.");
        if (password.Length < 6) throw new ArgumentException("Password must be at least 6 characters.");
        // Find matches without case, so "Bob" blocks "bob".
        if (Find(username) is not null) throw new InvalidOperationException("That username is already taken.");

        var u = new UserRow
        {
            FirstName = first.Trim(), LastName = last.Trim(), Email = email.Trim(),
            Username = username.Trim(),
            Initials = string.IsNullOrWhiteSpace(initials) ? MakeInitials(first, last) : initials.Trim().ToUpperInvariant(),
            PasswordHash = Passwords.Hash(password),
            Role = role, Active = active,
        };

        // An inactive account starts with a code good for 15 minutes. CheckCode is what turns it
        // on.
        if (!active)
        {
            u.PendingCode = Passwords.SixDigitCode();
            u.PendingCodeExpires = DateTime.Now.AddMinutes(15);
        }
        db.Users.Add(u);
        db.SaveChanges();
        return u;
    }

    /// <summary>Checks a username and password. On success returns Ok; when the account is not verified
    /// the caller should then ask for CheckCode before letting them in.</summary>
    public LoginResult Login(string username, string password, out UserRow? user)
    {
        user = Find(username);
        if (user is null) return LoginResult.UnknownUser;
        // The lock is tested before the password. While locked, even the right password returns
        // LockedOut and nothing is counted.
        if (user.LockedUntil is { } until && until > DateTime.Now) return LoginResult.LockedOut;

        if (!Passwords.Verify(password, user.PasswordHash))
        {
            user.FailedAttempts++;
            // The counter resets when the lock is set, so after five minutes the user gets five
            // fresh tries.
            if (user.FailedAttempts >= MaxAttempts) { user.LockedUntil = DateTime.Now + LockTime; user.FailedAttempts = 0; }
            db.SaveChanges();
            // The attempt that sets the lock already reports LockedOut.
            return user.LockedUntil is { } u2 && u2 > DateTime.Now ? LoginResult.LockedOut : LoginResult.WrongPassword;
        }
        // NotVerified is only reported after a correct password. The failure count is left as it
        // was.
        if (!user.Active) return LoginResult.NotVerified;

        user.FailedAttempts = 0;
        user.LockedUntil = null;
        user.LastLogin = DateTime.Now;
        db.SaveChanges();
        return LoginResult.Ok;
    }

    /// <summary>Issues a fresh verification code and returns it so the caller can pass it on.</summary>
    public string IssueCode(UserRow u)
    {
        // Overwrites any earlier code, so only the newest one works.
        u.PendingCode = Passwords.SixDigitCode();
        u.PendingCodeExpires = DateTime.Now.AddMinutes(15);
        db.SaveChanges();
        return u.PendingCode;
    }

    public bool CheckCode(UserRow u, string code)
    {
        // The code must be unexpired and match exactly after trimming the input. Wrong codes are
        // not counted toward the lockout.
        if (u.PendingCode is not null && u.PendingCodeExpires > DateTime.Now && u.PendingCode == code.Trim())
        {
            u.PendingCode = null;
            u.PendingCodeExpires = null;
            u.Active = true;               // verifying the code is what activates a new account
            db.SaveChanges();
            return true;
        }
        return false;
    }

    public void SetPassword(UserRow u, string password)
    {
        if (password.Length < 6) throw new ArgumentException("Password must be at least 6 characters.");
        u.PasswordHash = Passwords.Hash(password);
        // A new password also lifts any lock.
        u.FailedAttempts = 0;
        u.LockedUntil = null;
        db.SaveChanges();
    }

    /// <summary>Saves changes to an existing account without touching the password.</summary>
    public void Save() => db.SaveChanges();

    /// <summary>Whether this user has agreed to the CURRENT EULA version. A new version retires every
    /// signature under the old one, which is the whole point of bumping it.</summary>
    public bool HasAcceptedEula(Guid userId)
        => db.EulaAcceptances.Any(a => a.UserId == userId && a.EulaVersion == EulaVersion);

    /// <summary>The user's most recent acceptance, current version or not.</summary>
    public EulaAcceptanceRow? LastAcceptance(Guid userId)
        => db.EulaAcceptances.Where(a => a.UserId == userId).OrderByDescending(a => a.AcceptedAt).FirstOrDefault();

    public void AcceptEula(Guid userId)
    {
        // Adds a new row each time, keeping the history. LastAcceptance picks the newest by
        // AcceptedAt.
        db.EulaAcceptances.Add(new EulaAcceptanceRow { UserId = userId, EulaVersion = EulaVersion, AcceptedAt = DateTime.Now });
        db.SaveChanges();
    }
}
