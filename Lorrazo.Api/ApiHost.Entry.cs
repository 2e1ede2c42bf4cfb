using System.Text.Json;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// The one way in: the desktop window hands every { method, args } message from the page to
/// <see cref="CallAsync"/> and posts the JSON it returns back. The gates run in order (demo,
/// Limited Mode, the team member's areas, admin), then the method goes to its family's handler.
/// </summary>
public sealed partial class ApiHost
{
    /// <summary>Methods only an admin may run (the rest check inside their handlers).</summary>
    static readonly HashSet<string> AdminOnly = new(StringComparer.Ordinal) { "auth.create", "backup.restoreAll", "rates.import" };

    /// <summary>
    /// Null until Updates is first read, unless the constructor was given an updater.
    /// </summary>
    private Updater? updates;

    /// <summary><paramref name="updates"/> is the updater to use; by default the production one, made on first use.</summary>
    public ApiHost(AppCore core, IHostUi ui, Updater? updates = null)
    {
        this.core = core;
        this.updates = updates;
        // In demo mode every dialog call goes through DemoUi wrapped around the given ui.
        this.ui = AppPaths.Demo ? new DemoUi(ui) : ui;
        // The BeforeNew hook is set only in demo mode.
        if (AppPaths.Demo) core.Estimates.BeforeNew = DemoBeforeNew;
    }

    /// <summary>
    /// Runs one request from the page. <paramref name="argsJson"/> is the args object (null or
    /// empty for none). The reply is the result as JSON, or { error, demoOff } when it failed.
    /// </summary>
    public async Task<string> CallAsync(string method, string? argsJson)
    {
        try
        {
            // Missing or blank args become an empty object, so S and Arg see no properties and
            // give their defaults. Args that are not valid JSON throw here and come back through
            // the general catch with a null demoOff.
            var a = string.IsNullOrWhiteSpace(argsJson)
                ? JsonSerializer.Deserialize<JsonElement>("{}")
                : JsonSerializer.Deserialize<JsonElement>(argsJson);
            // Each gate refuses by throwing UserError before routing, so no handler runs for a
            // refused method.
            DemoGate(method);
            if (core.Limited && LockedInLimitedMode.Contains(method)) throw new UserError(LimitedMessage);
            CheckArea(method, a);
            // An empty user table lets auth.create through without an admin, so the first account
            // can be made. Otherwise NeedAdmin would fail at Me, since nobody can be signed in
            // yet.
            if (AdminOnly.Contains(method) && !(method == "auth.create" && !core.Users.AnyUsers())) NeedAdmin();
            // A null result goes back as the JSON null.
            return JsonSerializer.Serialize(await Route(method, a), Json);
        }
        catch (UserError e)
        {
            // A UserError carries the person's message and is not logged.
            return JsonSerializer.Serialize(new { error = e.Message, demoOff = e.DemoOff }, Json);
        }
        catch (Exception e)
        {
            // Anything else is logged with the method name, and its message still goes back to the
            // page.
            Log.Error(e, "{Method} failed", method);
            return JsonSerializer.Serialize(new { error = e.Message, demoOff = (string?)null }, Json);
        }
    }

    /// <summary>
    /// Sends a method to its family's handler, by the part before the first dot. A family the
    /// later work adds gets its own case line here.
    /// </summary>
    private async Task<object?> Route(string method, JsonElement a)
    {
        var dot = method.IndexOf('.');
        // A method with no dot is its own family. Guarded cases must stay above the plain case of
        // the same family, because the first matching case wins.
        switch (dot < 0 ? method : method[..dot])
        {
            // Handlers that answer null for a method that is not theirs; null from the last one is the answer.
            case "est" when method == "est.keepCopy":
            case "license":
            case "sync":
                return await TeamCall(method, a);
            case "team":
                return await TeamCall(method, a) ?? AccessCall(method, a);
            case "me":
                return AccessCall(method, a) ?? AwayCall(method, a);
            case "hub":
                return await HubCall(method, a);
            case "rateme":
            case "refer":
            case "contact":
                return await FeedbackCall(method, a);

            // Handlers that refuse a method they don't know.
            case "est": return EstimateCall(method, a);
            case "dash": return DashCall(method, a);
            case "rates": return RatesCall(method, a);
            case "jf": return await JfCall(method, a);
            case "xin":
            case "rules": return await ImportCall(method, a);
            case "lock": return await LockCall(method, a);
            case "backup" when method == "backup.test": return await LockCall(method, a);
            case "backup": return await BackupCall(method, a);
            case "support": return SupportCall(method);
            case "md": return MyDayCall(method, a);
            case "papers": return PapersCall(method, a);
            case "pay": return PayCall(method, a);
            case "qbo": return await QboCall(method, a);
            case "restore": return await RestoreCall(method, a);
            case "sl" when method == "sl.comlock": return await SlkCall(a);
            case "sl": return await SalesCall(method, a);
            case "bill": return BillCall(method, a);
            case "tpl": return TemplateCall(method, a);
            case "tv": return await TvCall(method, a);
            case "upd": return await UpdateCall(method, a);
            case "sheet": return SheetCall(method, a);
            case "mail": return await MailCall(method, a);
            case "job" when method == "job.net": return await JobNet(a);
            case "job":
            case "co":
            case "inv":
            case "ord": return JobCall(method, a);
            case "bb" when method is "bb.guest" or "bb.guestPull": return await GuestCall(method, a);
            case "bb" when method == "bb.readyPack": return ReadyPack(Arg<Guid>(a, "id"));
            case "bb": return BidBoardCall(method, a);
            case "ci": return ClientInfoCall(method, a);
            case "acct": return AcctCall(method, a);
            case "ai": return await AiCall(method, a);
            case "subs": return SubsCall(method, a);
            case "data": return DataCall(method, a);
            case "demo": return await DemoCall(method, a);
            case "auth":
            case "eula": return AuthCall(method, a);
            case "settings": return SettingsCall(method, a);
        }
        // Reached only for a family with no case, since every case returns.
        throw new UserError("Unknown request: " + method);
    }

    // ---------------------------------------------------------- arguments

    /// <summary>The string argument <paramref name="name"/>; "" when it is missing or not a string.</summary>
    private static string S(JsonElement a, string name) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>The argument <paramref name="name"/> read as <typeparamref name="T"/>; default when it is missing.</summary>
    private static T Arg<T>(JsonElement a, string name) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) ? v.Deserialize<T>(Json)! : default!;

    /// <summary>The signed-in user.</summary>
    private UserRow Me => core.User ?? throw new UserError("Sign in first.");

    // ---------------------------------------------------------- rights

    /// <summary>Why nothing can be changed on this PC right now.</summary>
    private string ReadOnlyWhy => core.Limited ? LimitedMessage
        : core.License?.Current.Detail is { Length: > 0 } why ? why
        : "LORRAZO BidWise is read-only on this PC.";

    /// <summary>Changes need full editing.</summary>
    private void NeedEdit()
    {
        if (!core.CanEdit) throw new UserError(ReadOnlyWhy);
    }

    /// <summary>Estimate changes are open in Limited Mode too.</summary>
    private void NeedEstimateEdit()
    {
        if (!core.CanEditEstimate) throw new UserError(ReadOnlyWhy);
    }

    private void NeedAdmin()
    {
        // Me is read first, so a person not signed in gets "Sign in first." rather than the admin
        // message.
        if (Me.Role != Role.Admin) throw new UserError("Only an admin user can do this. Ask your admin.");
    }

    // ---------------------------------------------------------- estimates

    /// <summary>The estimate the page sent as args.doc, in the .lorrazo form.</summary>
    private static EstimateDocument Doc(JsonElement a)
    {
        // args.doc may be a JSON string holding the file text or the object itself. A missing doc
        // throws from GetProperty and comes back as a plain error.
        var d = a.GetProperty("doc");
        return LorrazoFile.FromJson(d.ValueKind == JsonValueKind.String ? d.GetString()! : d.GetRawText());
    }

    /// <summary>An estimate for the page: the document in the .lorrazo form, the main sheet's and each
    /// change order's results with their man-day rates, the commission and which change orders are accepted.</summary>
    private object Out(EstimateDocument d)
    {
        // A TaxExempt of exactly "Yes" sets tax to 0, and any other value leaves it null for
        // SheetCalc.
        var calc = new SheetCalc
        {
            d = d,
            lookup = core.RateLookup(d.Get("mdr.set")),
            tax = d.Header.TaxExempt == "Yes" ? 0m : null,
            settings = CommissionStore.Load(d),
        };
        var main = calc.Calc(d.Main);
        // The change-order results are computed once, kept on calc and passed to SalesInputs with
        // the main result.
        calc.cos = d.ChangeOrders.Select(calc.Calc).ToList();
        var (sub, profitPct, adjusts) = SalesInputs(d, main, calc.cos);
        var columns = SalesCommission.Calculate(sub, profitPct, adjusts, calc.settings);
        // The page gets doc in the .lorrazo form from LorrazoFile.ToJson, not in this object's own
        // JSON shape.
        return new
        {
            doc = JsonSerializer.Deserialize<JsonElement>(LorrazoFile.ToJson(d)),
            main = calc.WithRates(d.Main, main),
            cos = d.ChangeOrders.Select(calc.CoResult).ToList(),
            commission = new
            {
                system = calc.settings.SystemUsed.ToString(),
                label = SalesCommission.Label(calc.settings.SystemUsed),
                used = columns.FirstOrDefault(calc.IsSystemUsed),
                columns,
            },
            accepted = d.ChangeOrders.Select(calc.IsAccepted).ToList(),
        };
    }

    /// <summary>The estimate as a new bid of the signed-in user: new id and bid number, version 1, no change log.</summary>
    private EstimateDocument CopyAsNew(EstimateDocument d)
    {
        d.Id = Guid.NewGuid();
        d.IsSample = false;
        d.Version = 1;
        d.ChangeLog = new List<ChangeLogEntry>();
        d.Header.BidNumber = core.NextBid();
        return d;
    }

    /// <summary>Saves a new version of the estimate, its .lorrazo file, and passes it on (sync, licence).</summary>
    private void Save(EstimateDocument doc, string summary)
    {
        // The saved version is one past the stored row's, e.g. a row at version 3 saves as 4. A
        // bid with no row yet keeps its own version, which is 1 after CopyAsNew.
        var version = core.Estimates.Row(doc.Id) is { } row ? row.Version + 1 : doc.Version;
        // The name is built from a throwaway document carrying only the header and the new
        // version, so doc.Version plays no part in it.
        var name = LorrazoFile.FileName(new() { Header = doc.Header, Version = version }, core.Initials);
        core.Estimates.Save(doc, Me.Id, Me.Username, name, summary);
        core.SaveLorrazo(doc, core.LorrazoPath(doc));
        AfterSave(doc);
    }

    // ---------------------------------------------------------- licence

    /// <summary>The licence as the page shows it: this seat's state and rights, with the team half.</summary>
    private object Lic()
    {
        var v = core.License?.Current;
        // periodEnd is shown in local time as MM/dd/yyyy. With no licence every seat field is null
        // and the flags read false.
        var lic = JsonSerializer.SerializeToNode(new
        {
            state = v?.State,
            mode = v?.Mode,
            daysLeft = v?.DaysLeft,
            periodEnd = v?.PeriodEnd?.ToLocalTime().ToString("MM/dd/yyyy"),
            autoRenew = v?.AutoRenew ?? false,
            plan = v?.PlanLabel,
            headline = v?.Headline,
            detail = v?.Detail,
            showRenewWarning = v?.ShowRenewWarning ?? false,
            showRegisterScreen = v?.ShowRegisterScreen ?? false,
            needsOnlineCheck = v?.NeedsOnlineCheck ?? false,
            trialRunning = v?.IsTrialRunning ?? false,
            canEdit = core.CanEdit,
            canEditEstimate = core.CanEditEstimate,
            limited = core.Limited,
            edition = core.ShownEdition,
            realEdition = v?.Edition,
            canViewAs = core.CanViewAs,
            viewAs = core.ViewAs,
            projectLabel = core.License?.ProjectLabel,
        }, Json)!.AsObject();
        // The team fields go in after the seat's own and overwrite any key of the same name. Each
        // value is deep-cloned because a JSON node can belong to only one parent object.
        if (v != null)
            foreach (var (key, value) in JsonSerializer.SerializeToNode(TeamLic(v), Json)!.AsObject().ToList())
                lic[key] = value?.DeepClone();
        return lic;
    }

    /// <summary>Runs a licence request; a refusal is the user's error, else the licence as it is now.</summary>
    private async Task<object> LicenseCall(Func<ILicenseGateway, Task<LicenseResult>> call)
    {
        var r = await call(Gateway);
        // When the server gives no message, a fixed one is shown.
        if (!r.Ok) throw new UserError(r.Message ?? "The license server did not accept the request.");
        return Lic();
    }

    /// <summary>The program's updates, made on first use.</summary>
    private Updater Updates => updates ??= Updater.Production();

    /// <summary>Keeps a user's acceptance of the licence agreement to report; the heartbeat sends it.</summary>
    private void QueueEulaReport(UserRow u, bool? news)
    {
        var acc = core.Users.LastAcceptance(u.Id);
        // With no recorded acceptance the report carries the current agreement version and the
        // present time.
        var body = new Dictionary<string, object?>
        {
            ["username"] = u.Username, ["firstName"] = u.FirstName, ["lastName"] = u.LastName, ["email"] = u.Email,
            ["company"] = core.Settings.Get("company.name"),
            ["eulaVersion"] = acc?.EulaVersion ?? UserService.EulaVersion,
            ["acceptedAt"] = new DateTimeOffset(acc?.AcceptedAt ?? DateTime.Now).ToString("o"),
            ["news"] = news,
            ["machineName"] = Environment.MachineName, ["appVersion"] = AppCore.Version,
        };
        // The report stays in the outbox until FlushEulaReports marks it sent, so it outlasts a
        // failed send or a restart.
        core.Db.Outbox.Add(new OutboxRow { Kind = EulaKind, Payload = JsonSerializer.Serialize(body, Json) });
        core.Db.SaveChanges();
    }

    /// <summary>Sends the licence-agreement acceptances still waiting, oldest first; stops at the first
    /// that does not go through, to try again next time.</summary>
    private async Task FlushEulaReports()
    {
        // The flag is set before the first await, so a second call while reports are going out
        // returns at once instead of sending the same rows twice. Without a licence client nothing
        // is sent and the rows wait.
        if (eulaFlushing || core.License is not { } license) return;
        eulaFlushing = true;
        try
        {
            // An exception here or in a send is only logged at debug level, and rows not yet
            // marked stay waiting.
            var waiting = core.Db.Outbox.Where(o => o.Kind == EulaKind && o.SentAt == null).OrderBy(o => o.CreatedAt).ToList();
            foreach (var row in waiting)
            {
                // A payload that reads as null is sent as an empty body.
                var body = JsonSerializer.Deserialize<Dictionary<string, object?>>(row.Payload, Json) ?? new();
                var r = await license.EulaAcceptedAsync(body);
                // Stopping here keeps the order: a later acceptance is never sent before an
                // earlier one that failed.
                if (!r.Ok) break;
                // Each sent row is marked and saved at once, so a failure further on does not send
                // it again next time.
                row.SentAt = DateTime.Now;
                core.Db.SaveChanges();
            }
        }
        catch (Exception ex) { Log.Debug(ex, "EULA report"); }
        finally { eulaFlushing = false; }
    }

    /// <summary>A user as the page sees it.</summary>
    private static object UserDto(UserRow u) => new
    {
        id = u.Id, username = u.Username, firstName = u.FirstName, lastName = u.LastName, fullName = u.FullName,
        initials = u.Initials, email = u.Email, role = u.Role.ToString(), isAdmin = u.Role == Role.Admin,
        active = u.Active, lastLogin = u.LastLogin,
    };
}
