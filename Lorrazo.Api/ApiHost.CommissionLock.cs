/*
 * Runs one salesman's commission lock. SlkCall loads the state from his own settings with SlkLoad,
 * changes it for the chosen action, saves it back with SlkSave and answers with SlkView. The hash,
 * the minutes, the try count, the wait and the log are saved. The open-until times and the
 * asked-for reset codes are kept apart in SlkOpenUntil and SlkReset, keyed by user id, and are
 * never written to settings. SlkCheck guards every step that needs the password. It waits first,
 * then verifies, and it saves a wrong try itself before it throws.
 */
using System.Globalization;
using System.Text.Json;
using Lorrazo.Data;

namespace Lorrazo.Api;

/// <summary>
/// BidWise Sales: the commission lock. A password over the salesman's commission, kept on his own
/// settings (<see cref="SlkKey"/>). The right password opens it for the minutes he picked; after
/// <see cref="SlkTries"/> wrong ones it waits <see cref="SlkWait"/>. A forgotten password is reset
/// with a code the BidWise server emails him; in the Sales Demo the password is <see cref="SlkDemoPassword"/>.
/// </summary>
public sealed partial class ApiHost
{
    /// <summary>sl.comlock: args.action is state (the default), set, open, close, off, forgot or reset.</summary>
    private async Task<object> SlkCall(JsonElement a)
    {
        var me = Me;
        // The state is loaded once. Each branch that changes it saves it before it returns.
        var st = SlkLoad();
        var now = DateTime.Now;
        switch (S(a, "action"))
        {
            // An empty or missing action just shows the lock.
            case "":
            case "state":
                return SlkView(st);

            case "set":
            {
                NeedBoardEdit();
                // Changing a password that is already set needs the old one. A wrong one or an
                // active wait throws here, so nothing below runs.
                if (st.Hash.Length > 0) SlkCheck(st, S(a, "old"), now);
                var pw = S(a, "password");
                if (pw != S(a, "confirm")) throw new UserError("The two passwords are not the same.");
                var minutes = Arg<int>(a, "minutes");
                st.On = true;
                st.Hash = Passwords.Hash(pw);
                // A minutes value not in SlkMinutes, such as 0 when the argument is missing, keeps
                // the previous choice.
                st.Minutes = SlkMinutes.Contains(minutes) ? minutes : st.Minutes;
                st.Tries = 0;
                st.WaitUntil = null;
                st.SetAt = now.ToString("s", CultureInfo.InvariantCulture);
                SlkNote(st, "Commission password set; opens for " + st.Minutes + " minutes");
                // Dropping his open time means the new password must be typed before the
                // commission shows. A reset he asked for no longer applies.
                SlkOpenUntil.Remove(me.Id);
                SlkReset.Remove(me.Id);
                SlkSave(st);
                return SlkView(st);
            }

            case "open":
            {
                if (!st.On) return SlkView(st);
                // SlkCheck returns only on the right password, so reaching the next line means the
                // password passed.
                SlkCheck(st, S(a, "password"), now);
                st.Tries = 0;
                // With Minutes at 15, opening at 2:00 keeps it open until 2:15. This is held in
                // memory only.
                SlkOpenUntil[me.Id] = now.AddMinutes(st.Minutes);
                // He remembered it: a reset he asked for is dropped.
                if (SlkReset.TryGetValue(me.Id, out var asked) && !asked.Abandoned)
                    SlkReset[me.Id] = asked with { Abandoned = true };
                SlkNote(st, "Opened the commission");
                SlkSave(st);
                return SlkView(st);
            }

            case "close":
                SlkOpenUntil.Remove(me.Id);
                return SlkView(st);

            case "off":
            {
                NeedBoardEdit();
                // The password is asked only when the lock is on and not open for him. While it is
                // open, he can turn it off without typing it.
                if (st.On && !SlkIsOpen(me.Id, now)) SlkCheck(st, S(a, "password"), now);
                st.On = false;
                st.Hash = "";
                st.Tries = 0;
                st.WaitUntil = null;
                SlkNote(st, "Commission lock turned off");
                SlkOpenUntil.Remove(me.Id);
                SlkSave(st);
                return SlkView(st);
            }

            case "forgot":
            {
                if (!st.On) return SlkView(st);
                // The demo sends no email. It hands back the demo password instead.
                if (AppPaths.SalesDemo)
                    return new { sent = false, demo = true, password = SlkDemoPassword, lockState = SlkView(st) };
                if (string.IsNullOrWhiteSpace(me.Email))
                    throw new UserError("Your BidWise Sales user has no email address to send the reset code to.");
                var sl = core.License as SalesLicense
                    ?? throw new UserError("Resetting the commission password needs the BidWise Sales program.");
                var r = await sl.ComLockAsync("forgot", new Dictionary<string, object?>
                {
                    ["email"] = me.Email, ["name"] = me.FullName, ["machineName"] = Environment.MachineName,
                });
                // The server's "to" is used when it is a non-empty string; otherwise the user's
                // own email is shown.
                var to = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("to", out var t) && t.GetString() is { Length: > 0 } tv ? tv : me.Email;
                // The request is kept with Abandoned false, so reset accepts a code for it until
                // open marks it abandoned.
                SlkReset[me.Id] = (to, now, false);
                SlkNote(st, "Asked for a reset code by email to " + to);
                SlkSave(st);
                return new { sent = true, to, lockState = SlkView(st) };
            }

            case "reset":
            {
                if (!SlkReset.TryGetValue(me.Id, out var asked))
                    throw new UserError("Ask for a reset code first (Forgot password).");
                if (asked.Abandoned)
                    throw new UserError("That reset was dropped when the password was typed. Ask for a new code if you need one.");
                // Only digits are kept, so "123 456" becomes "123456".
                var code = new string(S(a, "code").Where(char.IsDigit).ToArray());
                if (code.Length == 0) throw new UserError("Type the code from the email.");
                var sl = core.License as SalesLicense
                    ?? throw new UserError("Resetting the commission password needs the BidWise Sales program.");
                // The lock is cleared only after this server call completes. He then sets a new
                // password with set.
                await sl.ComLockAsync("reset", new Dictionary<string, object?> { ["email"] = me.Email, ["code"] = code });
                SlkReset.Remove(me.Id);
                // A reset leaves Minutes and the log as they were, and clears only the password,
                // the tries and the wait.
                st.On = false;
                st.Hash = "";
                st.Tries = 0;
                st.WaitUntil = null;
                SlkNote(st, "Commission password reset with the emailed code; set a new one");
                SlkSave(st);
                return SlkView(st);
            }
        }
        throw new UserError("Unknown commission lock action.");
    }

    /// <summary>The signed-in salesman's lock; in the Sales Demo one comes set with the demo password.</summary>
    private SlkState SlkLoad()
    {
        // The lock is stored per user, under SlkKey and his id.
        var json = core.Settings.Get(SlkKey, Me.Id);
        // A missing or unreadable value falls through to a fresh state. In the Sales Demo that
        // fresh state comes locked.
        if (!string.IsNullOrEmpty(json))
            try { return JsonSerializer.Deserialize<SlkState>(json) ?? new SlkState(); }
            catch (JsonException) { }
        var st = new SlkState();
        if (AppPaths.SalesDemo)
        {
            st.On = true;
            st.Hash = Passwords.Hash(SlkDemoPassword);
            st.SetAt = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            SlkNote(st, SdLockedQuote + ": commission locked with the demo password");
        }
        return st;
    }

    /// <summary>The wait, then the password: a wrong one counts toward <see cref="SlkTries"/>, is noted, and is
    /// the person's error.</summary>
    private void SlkCheck(SlkState st, string password, DateTime now)
    {
        // During a wait the password is not checked, so tries made then neither count nor reset
        // the wait.
        if (SlkWaiting(st, now) is { } until)
            throw new UserError($"Too many wrong passwords. Try again after {until:h:mm tt}.");
        if (Passwords.Verify(password, st.Hash)) return;
        st.Tries++;
        // With SlkTries at N, the Nth wrong try sets the wait and puts Tries back to 0. The tries
        // before it report N minus Tries left.
        var waits = st.Tries >= SlkTries;
        var left = SlkTries - st.Tries;
        if (waits)
        {
            st.Tries = 0;
            st.WaitUntil = now.Add(SlkWait).ToString("s", CultureInfo.InvariantCulture);
        }
        SlkNote(st, waits ? $"{SlkTries} wrong passwords: the commission waits {SlkWait.TotalMinutes:0} minutes" : "Wrong commission password");
        // The save is needed here because the throw below skips the caller's own SlkSave, and the
        // count would otherwise be lost.
        SlkSave(st);
        throw new UserError(waits
            ? $"{SlkTries} wrong passwords. The commission stays locked until {now.Add(SlkWait):h:mm tt}."
            : $"The commission password is not right. {left} {(left == 1 ? "try" : "tries")} left.");
    }

    private void SlkSave(SlkState st) => core.Settings.Set(SlkKey, JsonSerializer.Serialize(st), Me.Id);

    /// <summary>Adds a line to the lock's own log, newest first, keeping the last 200.</summary>
    private static void SlkNote(SlkState st, string what)
    {
        // With 200 lines already kept, the new line makes 201 and the oldest one is removed.
        st.Log.Insert(0, DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + what);
        if (st.Log.Count > 200) st.Log.RemoveRange(200, st.Log.Count - 200);
    }

    /// <summary>Until when the lock waits after too many wrong passwords; null when it does not.</summary>
    private static DateTime? SlkWaiting(SlkState st, DateTime now) =>
        DateTime.TryParse(st.WaitUntil, CultureInfo.InvariantCulture, DateTimeStyles.None, out var w) && w > now ? w : null;

    /// <summary>
    /// A stored time that has passed stays in the map but counts as closed.
    /// </summary>
    private static bool SlkIsOpen(Guid user, DateTime now) => SlkOpenUntil.TryGetValue(user, out var until) && until > now;

    /// <summary>The lock as the page shows it.</summary>
    private object SlkView(SlkState st)
    {
        var now = DateTime.Now;
        // A lock that is off counts as open.
        var open = !st.On || SlkIsOpen(Me.Id, now);
        // A reset dropped by open shows as none asked.
        var asked = SlkReset.TryGetValue(Me.Id, out var r) && !r.Abandoned ? r : ((string Name, DateTime At, bool Abandoned)?)null;
        return new
        {
            on = st.On,
            open,
            openUntil = st.On && open ? SlkOpenUntil[Me.Id].ToString("s", CultureInfo.InvariantCulture) : null,
            minutes = st.Minutes,
            choices = SlkMinutes,
            left = SlkTries - st.Tries,
            waitUntil = SlkWaiting(st, now)?.ToString("s", CultureInfo.InvariantCulture),
            setAt = st.SetAt,
            resetSentTo = asked?.Name,
            resetAsked = asked?.At.ToString("s", CultureInfo.InvariantCulture),
            demo = AppPaths.SalesDemo,
            log = st.Log,
        };
    }
}
