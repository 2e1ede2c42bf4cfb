using System.Text.Json;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// The bid sync, made on first use.
    EstimateSync Sync => sync ??= new EstimateSync(core);

    /// <summary>
    /// Unlike SubsCall, an unknown method here falls through and returns null rather than throwing.
    /// </summary>
    async Task<object?> TeamCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "license.heartbeat":
                // Notes who is signed in and checks in (waiting up to 8 seconds).
                core.License?.NoteUser(core.User?.Username);
                // WaitAsync only stops waiting after 8 seconds; it does not cancel the check-in. A
                // timeout or failure is logged, and the heartbeat still reports Lic().
                if (core.License != null) { try { await core.License.CheckInAsync().WaitAsync(TimeSpan.FromSeconds(8)); } catch (Exception ex) { Serilog.Log.Information("Check-in skipped: {Msg}", ex.Message); } }
                await FlushEulaReports();
                await SalesHello();
                return Lic();

            // A trial for this PC, a licence key, or giving the licence up on this PC.
            case "license.trial":
                return await LicenseCall(l => l.StartTrialAsync(S(a, "email")));

            case "license.activate":
                return await LicenseCall(l => l.ActivateAsync(S(a, "key")));

            case "license.deactivate":
                return await LicenseCall(l => l.DeactivateAsync());

            // Checks the licence with the server again, or redeems a code from LORRAZO support.
            case "license.refresh":
                return await LicenseCall(l => l.RefreshAsync());

            case "license.supportCode":
                return await LicenseCall(l => l.RedeemSupportCodeAsync(S(a, "code")));

            // Take the seat back from another PC using the same credentials.
            case "license.take":
                return await LicenseCall(l => l.CheckInAsync(true));

            case "license.release":
                if (core.License != null) await core.License.ReleaseAsync();
                return true;

            case "license.cancel":
                return await LicenseCall(l => l.CancelAsync(Arg<string>(a, "reason")));

            case "license.resume":
                return await LicenseCall(l => l.ResumeAsync());

            // Joins a team with a setup code.
            case "license.join":
                return await LicenseCall(l => l.JoinTeamAsync(S(a, "code")));

            case "license.checkout":
                // At least one seat is always asked for, even if 0 or nothing was sent.
                var co = await Gateway.CheckoutAsync(S(a, "plan"), Math.Max(1, Arg<int>(a, "seats")), Arg<string?>(a, "email"), Arg<bool>(a, "selfEmployed"));
                return Reply(co);

            // ---- Company setup. Every action runs on the gateway, never on this PC. ----

            case "team.get":
                var members = await Gateway.TeamAsync("get");
                return Reply(members);

            case "team.invite":
                return await Invite(S(a, "name"), S(a, "email"));

            // Salesmen: list, invite, code, approve, seat or remove.
            case "team.sales":
                var act = S(a, "action");
                // Only these names are accepted, because the action becomes part of the gateway
                // path ("sales/" + act).
                if (act is not ("list" or "invite" or "code" or "approve" or "seat" or "remove")) throw new UserError("Unknown salesmen action.");
                if (core.ShownPersonal && act == "seat") throw new UserError("BidWise seats for salesmen come with LORRAZO BidWise Business.");
                var sp = new Dictionary<string, object?>();
                // Only the id, name and email that were actually sent go to the gateway.
                foreach (var k in new[] { "id", "name", "email" }) { var v = Arg<string>(a, k); if (v != null) sp[k] = v; }
                if (act == "approve") sp["approve"] = Arg<bool>(a, "approve");
                if (act == "seat") sp["seat"] = Arg<bool>(a, "seat");
                var spr = await Gateway.TeamAsync("sales/" + act, sp);
                if (!spr.Ok) throw new UserError(spr.Message ?? "The license server did not accept the request.");
                // The code is also emailed straight to the salesman.
                if ((act == "invite" || act == "code") && spr.Data is { } sd && sd.TryGetProperty("code", out var scv))
                {
                    // An invite uses the name and email just typed. A new code looks up the
                    // salesman by id in the gateway's reply.
                    var s = act == "invite" ? (Name: S(a, "name"), Email: S(a, "email")) : SalesmanOf(sd, S(a, "id"));
                    // With no email the code is not mailed; the reason is returned, and sent stays
                    // false.
                    var smail = s.Email is { Length: > 0 } ? MailSalesCode(s.Name, s.Email, scv.GetString()!) : "No email address.";
                    return new { team = spr.Data, sent = smail == null, mailError = smail, sent_to = SalesMailOut(s.Name, scv.GetString()!) };
                }
                return new { team = spr.Data };

            // Covering for an absent teammate: the cover's keys, its why and note sealed for the office; then which
            // of the absent person's ("for") jobs and bids go to which cover (owners: { jobs, bids }).
            case "team.cover":
                var cover = new Dictionary<string, object?>();
                foreach (var k in CoverArgs)
                    if (a.TryGetProperty(k, out var cv)) cover[k] = k == "cover" ? Hub.SealCover(cv.Clone()) : cv.Clone();
                // The gateway change comes first; if it fails, Reply throws and no jobs or bids
                // are handed to the cover.
                var covered = Reply(await Gateway.TeamAsync("cover", cover), refresh: true);
                // If owners is missing or not an object, a default element is passed on for jobs
                // and bids.
                var owners = a.TryGetProperty("owners", out var ov) && ov.ValueKind == JsonValueKind.Object ? ov : default;
                await Hub.PlanCover(S(a, "coverId"), Arg<string?>(owners, "jobs"), Arg<string?>(owners, "bids"), S(a, "for"), Me);
                return covered;

            // Sends a member a fresh code.
            case "team.resend":
                return await ResendCode(S(a, "memberId"));

            // Removes users; `when` goes to the gateway as given.
            case "team.remove":
                var rem = await Gateway.TeamAsync("remove", new Dictionary<string, object?>
                {
                    ["memberIds"] = Arg<List<string>>(a, "memberIds") ?? new List<string>(),
                    ["when"] = S(a, "when"),
                });
                return Reply(rem, refresh: true);

            // Hands the Master user role to another member; oldMaster is "leave" or "stay".
            case "team.master":
                return await HandOverMaster(S(a, "memberId"), S(a, "oldMaster") == "leave");

            // A member's estimate access.
            case "team.access":
                var acc = await Gateway.TeamAsync("access", new Dictionary<string, object?>
                {
                    ["memberId"] = S(a, "memberId"),
                    ["access"] = a.TryGetProperty("access", out var av) ? av.Clone() : null,
                });
                return Reply(acc, refresh: true);

            // Joining another company's team: asking, answering and cancelling.
            case "team.moveAsk":
                var mv = await Gateway.TeamAsync("merge-request", new Dictionary<string, object?>
                {
                    ["code"] = S(a, "code"),
                });
                return Reply(mv);

            case "team.moveAnswer":
                var mva = await Gateway.TeamAsync("merge-answer", new Dictionary<string, object?>
                {
                    ["id"] = S(a, "id"),
                    ["approve"] = Arg<bool>(a, "approve"),
                });
                return Reply(mva);

            case "team.moveCancel":
                return Reply(await Gateway.TeamAsync("merge-cancel"));

            case "team.moveFinish":
                return await FinishMove(Arg<bool>(a, "force"));

            // Changes the number of seats.
            case "team.seats":
                return Reply(await Gateway.TeamAsync("seats", new Dictionary<string, object?>
                {
                    ["seats"] = Arg<int>(a, "seats"),
                    ["remove"] = Arg<List<string>>(a, "remove") ?? new List<string>(),
                    ["when"] = S(a, "when"),
                }), refresh: true);

            // A quote for switching to LORRAZO BidWise Business.
            case "team.switchQuote":
                // At least one user is always quoted.
                return Reply(await Gateway.TeamAsync("switch-quote", new Dictionary<string, object?> { ["users"] = Math.Max(1, Arg<int>(a, "users")), ["months"] = PickedMonths(a) }));

            // The one-off switch over to LORRAZO BidWise Business. The quoted total and the Master user's
            // acceptance go to the gateway with who accepted it and on which machine.
            case "team.switchBusiness":
                return Reply(await Gateway.TeamAsync("switch-business", new Dictionary<string, object?>
                {
                    ["users"] = Math.Max(1, Arg<int>(a, "users")), ["months"] = PickedMonths(a),
                    ["total"] = Arg<decimal>(a, "total"), ["accepted"] = Arg<bool>(a, "accepted"),
                    ["acceptText"] = S(a, "acceptText"),
                    ["acceptedBy"] = Me.FullName, ["machineName"] = Environment.MachineName,
                    ["appVersion"] = "4.4.30", ["eulaVersion"] = "v2.5",
                }), refresh: true);

            case "team.periodQuote":
                return Reply(await Gateway.TeamAsync("period-quote", new Dictionary<string, object?> { ["months"] = PickedMonths(a) }));
            case "team.periodChange":
                return Reply(await Gateway.TeamAsync("period-change", new Dictionary<string, object?>
                {
                    ["months"] = PickedMonths(a), ["users"] = Arg<int>(a, "users"),
                    ["total"] = Arg<decimal>(a, "total"), ["accepted"] = Arg<bool>(a, "accepted"),
                    ["acceptText"] = S(a, "acceptText"),
                    ["acceptedBy"] = Me.FullName, ["machineName"] = Environment.MachineName,
                    ["appVersion"] = "4.4.30", ["eulaVersion"] = "v2.5",
                }), refresh: true);

            // ---- Bid sync: work done on one computer is on the others. ----

            case "sync.get":
                return SyncInfo();

            // Picks the cloud folder the sync uses.
            case "sync.pickFolder":
                return ui.PickFolder("Pick your OneDrive, Google Drive or Dropbox folder", Backup.Detect("OneDrive"));

            // Sets it up in the given folder.
            case "sync.setup":
                return new { connected = Sync.Setup(Me, S(a, "folder")), sync = SyncInfo() };

            case "sync.off":
                Sync.TurnOff();
                return SyncInfo();

            // One heartbeat: pulls what the other computers saved since last time.
            case "sync.tick":
                // With sync off, or without estimate editing, nothing is pulled and the message
                // list is empty.
                if (!Sync.On || !core.CanEditEstimate) return new { messages = Array.Empty<object>(), sync = SyncInfo() };
                return new { messages = Sync.Pull(Me).Select(g => new { id = g.Item1, saved = g.Item2, total = g.Item3 }).ToList(), sync = SyncInfo() };

            case "sync.has":
                return Sync.Has(Me, Arg<Guid>(a, "id"), Arg<int>(a, "version"));

            // ---- Safety copies ----

            // Keeps a copy of a numbered bid in the user's AutoSave folder; nothing is written
            // for a sample or for a bid with no number yet.
            case "est.keepCopy":
                var kd = Doc(a);
                if (kd.IsSample || string.IsNullOrWhiteSpace(kd.Header.BidNumber)) return null;
                // The name looks like "<initials>-<bid #>.unsaved-yyyyMMdd-HHmm.lorrazo". It has
                // minute resolution, so two copies of one bid in the same minute share a name.
                var kcName = $"{core.Initials}-{kd.Header.BidNumber}.unsaved-{DateTime.Now:yyyyMMdd-HHmm}.lorrazo";
                var kcPath = Path.Combine(core.UserDir("AutoSave"), kcName);
                core.SaveLorrazo(kd, kcPath);
                return kcPath;
        }
        return null;
    }

    /// <summary>
    /// Every gateway action fails with this message when the licence service did not start.
    /// </summary>
    ILicenseGateway Gateway => core.License ?? throw new UserError("The license service could not start on this PC. Check the internet connection and restart LORRAZO BidWise.");

    /// A failed result becomes the user's error; after a member change the licence checks in again.
    object Reply(TeamResult r, bool refresh = false)
    {
        if (!r.Ok) throw new UserError(r.Message ?? "The license server did not accept the request.");
        // The check-in is started but not awaited, so the reply does not wait for it or see its
        // errors.
        if (refresh) core.License?.CheckInAsync();
        return Hub.OpenCovers(r.Data);
    }

    /// Invites a member (name + email) and emails them their setup code.
    async Task<object> Invite(string name, string email)
    {
        var r = await Gateway.TeamAsync("invite", new Dictionary<string, object?> { ["name"] = name, ["email"] = email });
        if (!r.Ok) throw new UserError(r.Message ?? "The invite could not be made.");
        // A successful invite is expected to carry a code; a reply without one throws here.
        var code = r.Data!.Value.GetProperty("code").GetString()!;
        // The code is emailed from here as well.
        var err = MailCode(name, email, code);
        return new
        {
            code,                                     // shown on screen, in case mail does not arrive
            sent = err == null, mailError = err,      // shown whether or not the mailbox copy went out
            team = r.Data.Value.GetProperty("team"),
        };
    }

    /// A fresh code for a member, emailed to them.
    async Task<object> ResendCode(string memberId)
    {
        var r = await Gateway.TeamAsync("resend", new Dictionary<string, object?> { ["memberId"] = memberId });
        if (!r.Ok) throw new UserError(r.Message ?? "A new code could not be made.");
        var m = r.Data!.Value.GetProperty("member");
        var code = r.Data.Value.GetProperty("code").GetString()!;
        var err = MailCode(m.GetProperty("name").GetString() ?? "", m.GetProperty("email").GetString() ?? "", code);
        return new { code, sent = err == null, mailError = err };
    }

    /// Hands the Master user role to another member and emails what happens next.
    /// A failure to send is shown but never undoes the handover itself.
    async Task<object> HandOverMaster(string memberId, bool leaving)
    {
        // Read before the handover because the members' names and emails are needed for the email
        // afterwards.
        var before = await Gateway.TeamAsync("get"); // who the members were, for the covering email
        var me = core.License?.Current.Status?.Team;
        var r = await Gateway.TeamAsync("master", new Dictionary<string, object?>
        {
            ["memberId"] = memberId,
            ["oldMaster"] = leaving ? "leave" : "stay",
        });
        if (!r.Ok) throw new UserError(r.Message ?? "The Master user role could not be handed over.");
        // Not awaited; the email and reply go ahead without waiting for the check-in.
        core.License?.CheckInAsync();
        // The new Master's name and email come from the earlier list. If that list failed or lacks
        // them, the name comes from the reply and the email is empty.
        var old = before.Ok && before.Data?.TryGetProperty("members", out var ms) == true
            ? ms.EnumerateArray().FirstOrDefault(m => m.GetProperty("id").GetString() == memberId)
            : default;
        var name = old.ValueKind == System.Text.Json.JsonValueKind.Object ? old.GetProperty("name").GetString() ?? "" : r.Data?.GetProperty("newMaster").GetString() ?? "";
        var email = old.ValueKind == System.Text.Json.JsonValueKind.Object ? old.GetProperty("email").GetString() ?? "" : "";
        var handedBy = me?.MemberName ?? core.User?.Username ?? "";
        // The handing-over member's own email from the earlier list, or "" if it is not there.
        var acceptAs = before.Ok && before.Data?.TryGetProperty("members", out var before2) == true
            ? before2.EnumerateArray().Where(m => m.GetProperty("id").GetString() == me?.MemberId).Select(m => m.GetProperty("email").GetString()).FirstOrDefault() ?? ""
            : "";
        var mailError = MailHandover(handedBy, acceptAs, name, email, leaving);
        return new { team = r.Data, newMaster = name, sent = mailError == null, mailError };
    }

    /// Finishes the company move. The merged bids are brought to this PC first; while some
    /// are still missing it stops and reports the counts, unless forced.
    async Task<object> FinishMove(bool force)
    {
        if (core.User == null) throw new UserError("Sign in first.");
        if (!Hub.IsTeam || !Hub.IsMaster) throw new UserError("Only your company's Master user can move the company's bids.");

        // Bids are brought to this PC before anything changes on the gateway.
        var (brought, missing, total) = await Hub.PrepareMove(Me);
        // Nothing has been moved yet at this point, so the user can retry or force.
        if (missing > 0 && !force) return new { ready = true, brought, missing, total };

        // The moving flag is set before the gateway call and cleared only if the call fails; this
        // method leaves it set on success.
        Hub.NoteMoving(true);
        var r = await Gateway.FinishMoveAsync();
        if (!r.Ok) { Hub.NoteMoving(false); throw new UserError(r.Message ?? "The move could not be finished. Try again in a minute."); }

        // The first sync as the new team, so the bids are online at once.
        object? tick = null;
        // A failed first sync is only logged. The move still counts as finished, and hub comes
        // back null.
        try { await Hub.Tick(Me); tick = HubInfo(); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "First sync after the company move"); }
        return new { ready = true, brought, missing, total, hub = tick, lic = Lic() };
    }
}
