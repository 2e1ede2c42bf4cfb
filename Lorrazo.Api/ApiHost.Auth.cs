using System.Text.Json;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// Signing in and the users of this PC (auth.*, eula.accept), and the Settings page (settings.*).
/// </summary>
public sealed partial class ApiHost
{
    /// <summary>The user signed in with an emailed code or a recovery key: they set a new
    /// password next, without typing the old one.</summary>
    private Guid? passwordReset;

    private object? AuthCall(string method, JsonElement a)
    {
        switch (method)
        {
            // The sign-in screen: the first user still to make, or "Remember me"'s username.
            case "auth.state":
            {
                var me = core.User;
                return new
                {
                    anyUsers = core.Users.AnyUsers(),
                    remembered = core.RememberedUser,
                    user = me != null ? UserDto(me) : null,
                    recoveryKey = me != null && RecoveryKeys.Has(core.Paths, me.Username),
                };
            }

            // The first user is the Admin and is signed in; after that only an admin adds users (the entry checks).
            case "auth.create":
            {
                // The first user is always Admin and active, whatever role or active flag the
                // request sends.
                var first = !core.Users.AnyUsers();
                UserRow user;
                try
                {
                    user = core.Users.Create(S(a, "firstName"), S(a, "lastName"), S(a, "initials"), S(a, "email"),
                        S(a, "username"), S(a, "password"),
                        first || S(a, "role") == nameof(Role.Admin) ? Role.Admin : Role.User,
                        first || (Arg<bool?>(a, "active") ?? true));
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                {
                    // The service's own message is shown to the user.
                    throw new UserError(e.Message);
                }
                Log.Information("User {User} added ({Role})", user.Username, user.Role);
                // Only the first user is signed in; an admin adding a user stays signed in as
                // themselves.
                return first ? SignedIn(user, Arg<bool>(a, "remember"), false) : new { ok = true, user = UserDto(user) };
            }

            case "auth.signIn":
            {
                // The username is trimmed; the password is used exactly as typed.
                var username = S(a, "username").Trim();
                switch (core.Users.Login(username, S(a, "password"), out var user))
                {
                    case LoginResult.Ok:
                        return SignedIn(user!, Arg<bool>(a, "remember"), false);
                    case LoginResult.UnknownUser:
                        return new { ok = false, reason = $"There is no user {username} on this PC." };
                    case LoginResult.LockedOut:
                        // Minutes are rounded up, with at least 1. Example: 90 seconds left shows
                        // "2 minutes".
                        var wait = Math.Max(1, (int)Math.Ceiling((user!.LockedUntil!.Value - DateTime.Now).TotalMinutes));
                        return new
                        {
                            ok = false, locked = true, until = user.LockedUntil,
                            reason = $"Too many wrong passwords. Try again in {wait} minute{(wait == 1 ? "" : "s")}.",
                        };
                    case LoginResult.WrongPassword:
                        // Example: MaxAttempts 5 and 3 failures gives 2 tries left.
                        var left = UserService.MaxAttempts - user!.FailedAttempts;
                        return new
                        {
                            ok = false, locked = false, left,
                            reason = $"That password is not right. {left} more tr{(left == 1 ? "y" : "ies")} before a {UserService.LockTime.TotalMinutes:0}-minute lock.",
                        };
                    // Every result not handled above takes the verification-code path.
                    default:
                        // Right password, email not confirmed yet: the code goes to them and they type it in (auth.checkCode).
                        var problem = core.SendCode(user!.Email, core.Users.IssueCode(user), "Verification");
                        if (problem != null)
                            return new { ok = false, needsCode = true, sent = false, reason = problem + " Ask your admin." };
                        return new { ok = false, needsCode = true, sent = true, to = user.Email };
                }
            }

            case "auth.signOut":
                Log.Information("{User} signed out", core.User?.Username);
                core.User = null;
                // Cleared so the next user on this PC cannot set a password without the old one.
                passwordReset = null;
                core.License?.NoteUser(null);
                return true;

            // Forgot the password: a code by email (only once email has passed its test send).
            case "auth.sendCode":
            {
                var user = core.Users.Find(S(a, "username"))
                    ?? throw new UserError($"There is no user {S(a, "username").Trim()} on this PC.");
                if (string.IsNullOrWhiteSpace(user.Email))
                    throw new UserError("This user has no email address. Use the recovery key, or ask your admin.");
                var problem = core.SendCode(user.Email, core.Users.IssueCode(user), "Password reset");
                if (problem != null)
                    throw new UserError(problem + " Use the recovery key, or ask your admin.");
                return new { sent = true, to = user.Email };
            }

            // The emailed code signs them in: a new account is confirmed by it; otherwise they set a new password next.
            case "auth.checkCode":
            {
                var user = core.Users.Find(S(a, "username"))
                    ?? throw new UserError($"There is no user {S(a, "username").Trim()} on this PC.");
                // An inactive user is confirming a new account and goes straight in. An active
                // user must set a new password next.
                var confirming = !user.Active;
                if (!core.Users.CheckCode(user, S(a, "code")))
                    throw new UserError("That code is not right or ran out (15 minutes). Send a new one.");
                return SignedIn(user, Arg<bool>(a, "remember"), !confirming);
            }

            // The recovery key signs them in to set a new password.
            case "auth.recover":
            {
                var username = S(a, "username").Trim();
                var user = core.Users.Find(username) ?? throw new UserError($"There is no user {username} on this PC.");
                // "No key on this PC" is told apart from "wrong key".
                if (!RecoveryKeys.Has(core.Paths, user.Username))
                    throw new UserError("There is no recovery key for this user on this PC. Ask your admin.");
                if (!RecoveryKeys.Check(core.Paths, user.Username, S(a, "key")))
                    throw new UserError("That recovery key is not right.");
                return SignedIn(user, Arg<bool>(a, "remember"), true);
            }

            case "auth.setPassword":
            {
                var me = Me;
                var password = S(a, "password");
                // The old password is skipped only when the reset flag holds this same user's Id.
                if (passwordReset != me.Id && !Passwords.Verify(S(a, "old"), me.PasswordHash))
                    throw new UserError("The current password is not right.");
                if (password != S(a, "confirm")) throw new UserError("The two passwords are not the same.");
                // SetPassword's rules are reported as user messages.
                try { core.Users.SetPassword(me, password); }
                catch (ArgumentException e) { throw new UserError(e.Message); }
                // The reset skip works for one password change only.
                passwordReset = null;
                Log.Information("{User} changed their password", me.Username);
                return true;
            }

            // A new recovery key, shown once; the old one stops working.
            case "auth.recoveryKey":
                return new { key = RecoveryKeys.Issue(core.Paths, Me.Username) };

            case "eula.accept":
                return AcceptEula(Arg<bool?>(a, "news"));

            default:
                throw new UserError("Unknown sign-in call.");
        }
    }

    /// <summary>Signs the user in on this PC and answers as the sign-in screen expects, with the
    /// backup reminder; the sign-in counts for Rate Me.</summary>
    private object SignedIn(UserRow user, bool remember, bool mustChangePassword)
    {
        core.User = user;
        CountSignIn(user);
        // Called for its effect when signing in; the returned path is not used.
        core.Paths.UserDir(user.Username);
        // Signing in without "remember" clears any remembered username.
        core.RememberedUser = remember ? user.Username : null;
        core.License?.NoteUser(user.Username);
        // Replaces any earlier reset flag, so a normal sign-in always needs the old password.
        passwordReset = mustChangePassword ? user.Id : null;
        Log.Information("{User} signed in", user.Username);
        var v = core.License?.Current;
        return new
        {
            ok = true,
            user = UserDto(user),
            mustChangePassword,
            license = Lic(),
            needsEula = !core.Users.HasAcceptedEula(user.Id),
            warning = v is { ShowRenewWarning: true } ? v.Headline : null,
            notice = core.Limited ? LimitedMessage : null,
            demo = IsDemo ? DemoInfo() : null,
            renewed = false,
            backupNag = BackupNag(),
        };
    }

    private object? SettingsCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "settings.get":
                return SettingsGet();
            case "settings.save":
                // Values go through DemoSettings before saving; a missing "values" saves an empty
                // set.
                return SettingsSave(DemoSettings(Arg<Dictionary<string, string>>(a, "values") ?? new()), Arg<string?>(a, "summary"));
            case "settings.pickLogo":
                return PickLogo();
            case "settings.export":
                return SettingsExport();
            case "settings.import":
                return SettingsImport();
            case "settings.testMail":
                return TestMail();
            default:
                throw new UserError("Unknown settings call.");
        }
    }
}
