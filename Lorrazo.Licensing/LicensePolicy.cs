namespace Lorrazo.Licensing;

/// <summary>
/// A record, so views can be overlaid with `with`; fields not named keep their values.
/// </summary>
public sealed record LicenseView
{
    public LicenseState State { get; init; }
    public AccessMode Mode { get; init; }
    public int? DaysLeft { get; init; }
    public DateTimeOffset? PeriodEnd { get; init; }
    public bool AutoRenew { get; init; }
    public string PlanLabel { get; init; }
    public string Headline { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool ShowRenewWarning { get; init; }
    public bool ShowRegisterScreen { get; init; }
    public bool NeedsOnlineCheck { get; init; }
    /// <summary>
    /// Limited and ReadOnly both deny editing.
    /// </summary>
    public bool CanEdit => Mode == AccessMode.Full;

    // ── Team edition ──
    /// <summary>Worked on another of the seat's computers. Edits are off but the work is
    /// here, and one button moves the seat over.</summary>
    public bool InUseElsewhere { get; init; }
    /// <summary>Paid through the period end, but will not renew.</summary>
    public bool Cancelled { get; init; }
    /// <summary>This seat belongs to a team.</summary>
    public bool IsTeam => Status?.IsTeam == true;
    /// <summary>The edition this computer holds: "trial", "personal" or "business".</summary>
    public string Edition => Status?.Edition is { Length: > 0 } e ? e
        : State is LicenseState.None or LicenseState.Trial or LicenseState.TrialEnded ? "trial"
        : IsTeam ? "business" : "personal";
    /// <summary>A one-person license.</summary>
    public bool IsPersonal => Edition == "personal";
    /// <summary>A trial that is still running.</summary>
    public bool IsTrialRunning => State == LicenseState.Trial;
    /// <summary>The master user, or anyone who is not on a team.</summary>
    public bool IsMaster => Status?.Team?.IsMaster != false;
    /// <summary>The period end after removal from the team, or null. Team access ends then.</summary>
    public DateTimeOffset? RemovedFromTeam => Status?.Team?.RemoveAt;
    /// <summary>The trial has ended; only the Estimate Quote still works.</summary>
    public bool IsLimited => Mode == AccessMode.Limited;
    public LicenseStatus? Status { get; init; }
}

/// <summary>
/// Decides what a license state means. Pure: same input, same output.
/// </summary>
public static class LicensePolicy
{
    /// <summary>
    /// Base state first, then the team overlay, which can only lower access to read-only.
    /// </summary>
    public static LicenseView Evaluate(LicenseStatus? s, DateTimeOffset now, LicenseOptions o)
        => ApplyTeam(EvaluateBase(s, now, o), s);

    /// <summary>Overlay the team's rules on the seat's own state.</summary>
    private static LicenseView ApplyTeam(LicenseView v, LicenseStatus? s)
    {
        // Only a full-access active or past-due seat gets the team wording and the seat lock.
        if (s is null || v.Mode != AccessMode.Full || v.State is not (LicenseState.Active or LicenseState.PastDue))
        {
            // Trials, locked states and stale answers pass through unchanged. The renewing-grace
            // view is Full and Active, so it does get the overlay.
            return v;
        }

        // The branches are exclusive. Removal wins over the member wording, and the cancellation
        // wording only reaches a master or a seat with no team. A cancelled seat with no PeriodEnd
        // keeps the base text.
        var t = s.Team;
        if (t?.RemoveAt is { } removedAt)
        {
            v = v with
            {
                Headline = $"Active until {removedAt.LocalDateTime:MM/dd/yyyy} · removed from the team",
                Detail = $"Your company removed you from its LORRAZO BidWise team. All functions work until {removedAt.LocalDateTime:MM/dd/yyyy}, then this PC opens read-only. Your estimates stay here.",
                ShowRenewWarning = false,
            };
        }
        else if (t is not null && !t.IsMaster)
        {
            v = v with
            {
                Headline = $"Active · {t.Company} team · seat {t.SeatNo} of {t.Seats}",
                Detail = $"Billing is handled by your company. Master user: {t.OwnerName}.",
                ShowRenewWarning = false,
            };
        }
        else if (s.SubscriptionCancelled && v.PeriodEnd is { } end)
        {
            v = v with
            {
                Cancelled = true,
                Headline = $"Active · {s.PlanLabel} · ends {end.LocalDateTime:MM/dd/yyyy}",
                Detail = $"Subscription cancelled. All functions work until {end.LocalDateTime:MM/dd/yyyy}, then LORRAZO BidWise opens read-only. You can turn auto-renew back on until then.",
            };
        }

        // Another computer holds the seat: read-only here.
        if (s.Lease is { Holder: false } lease)
        {
            // Runs after the wording branches, so the lease text replaces any of them, removal
            // included. A null Lease, or Holder true, leaves access as it was.
            v = v with
            {
                Mode = AccessMode.ReadOnly,
                InUseElsewhere = true,
                Headline = $"In use on {lease.OtherName}",
                Detail = $"Your license is open on {lease.OtherName}. Each seat works on one computer at a time. Move it to this computer to edit here.",
            };
        }
        return v;
    }

    /// <summary>The seat's own answer, before any team rule is applied.</summary>
    private static LicenseView EvaluateBase(LicenseStatus? s, DateTimeOffset now, LicenseOptions o)
    {
        if (s is null || s.State == LicenseState.None)
        {
            return new LicenseView
            {
                State = LicenseState.None, Mode = AccessMode.ReadOnly,
                Headline = "Not registered", Detail = "Start your free 30-day trial or enter a license key.",
                ShowRegisterScreen = true, Status = s,
            };
        }

        // An answer older than the offline grace, or issued more than a day in the future
        // (a pushed clock), needs an online check.
        if (now - s.IssuedAt > o.OfflineGrace || s.IssuedAt - now > TimeSpan.FromDays(1))
        {
            // This check runs before the state switch, so even a Disabled or Expired answer reads
            // as "check needed" once stale. With the 7-day grace, an answer issued 8 days ago
            // fails and one issued exactly 7 days ago passes. One stamped 25 hours ahead fails.
            return new LicenseView
            {
                State = s.State, Mode = AccessMode.ReadOnly, PeriodEnd = s.PeriodEnd, PlanLabel = s.PlanLabel,
                Headline = "License check needed",
                Detail = "Connect to the internet so LORRAZO BidWise can confirm your license. Your estimates are safe and still open read-only.",
                NeedsOnlineCheck = true, Status = s,
            };
        }

        // Null when there is no period end. A null days compares false against WarningDays, so no
        // warning shows.
        var days = s.PeriodEnd is { } pe ? DaysUntil(pe, now) : (int?)null;

        switch (s.State)
        {
            // This guarded case must stay above the bare Trial case below, which takes every trial
            // that fails this test.
            case LicenseState.Trial when s.PeriodEnd is { } tEnd && now < tEnd:
                return new LicenseView
                {
                    State = LicenseState.Trial, Mode = AccessMode.Full, DaysLeft = days, PeriodEnd = tEnd,
                    PlanLabel = s.PlanLabel,
                    Headline = $"Trial · {Days(days)} left",
                    Detail = $"Your free trial ends {tEnd.LocalDateTime:MM/dd/yyyy}. Choose a plan to keep all functions.",
                    ShowRenewWarning = days <= o.WarningDays,
                    Status = s,
                };

            // A trial past its end, or without one, is over: Estimate Quote only.
            case LicenseState.Trial:
            case LicenseState.TrialEnded:
                // Locked gives ReadOnly. The override to Limited keeps the register screen, leaves
                // CanEdit false and makes IsLimited true.
                return Locked(s, LicenseState.TrialEnded, "Limited Mode",
                    "Your 30-day free trial has ended. The Estimate Quote still works; register LORRAZO BidWise to unlock every function.") with
                    { Mode = AccessMode.Limited };

            case LicenseState.Active when s.PeriodEnd is null || now < s.PeriodEnd:
                return new LicenseView
                {
                    State = LicenseState.Active, Mode = AccessMode.Full, DaysLeft = days, PeriodEnd = s.PeriodEnd,
                    AutoRenew = s.AutoRenew, PlanLabel = s.PlanLabel,
                    Headline = s.PeriodEnd is null ? $"Active · {s.PlanLabel}"
                        : s.AutoRenew && s.Plan != "complimentary"
                        ? $"Active · {s.PlanLabel} · auto-renews until you cancel"
                        : $"Active · {s.PlanLabel} · {Days(days)} left",
                    Detail = s.Plan == "complimentary"
                        ? (s.PeriodEnd is { } compEnd
                            ? $"Complimentary license from LORRAZO. It ends {compEnd.LocalDateTime:MM/dd/yyyy}."
                            : "Complimentary license from LORRAZO, with no end date.")
                        : (s.PeriodEnd is { } end
                            ? (s.AutoRenew
                                ? $"Next renewal {end.LocalDateTime:MM/dd/yyyy}. You keep every function until you cancel."
                                : $"Auto-renew is off. Your license ends {end.LocalDateTime:MM/dd/yyyy}.")
                            : "This license has no end date."),
                    ShowRenewWarning = !s.AutoRenew && days <= o.WarningDays,
                    Status = s,
                };

            // An active period that ended but is still inside the auto-renew grace window
            // (waiting to confirm the renewal). Full access meanwhile.
            case LicenseState.Active when s.PeriodEnd is { } pEnd && now >= pEnd && s.AutoRenew && now < (pEnd + o.RenewalConfirmGrace):
                // Only an auto-renewing Active seat gets this window. With a 3-day grace, a period
                // that ended 2 days ago reads "renewing". At 3 days, or with auto-renew off, it
                // falls to default and shows Expired.
                return new LicenseView
                {
                    State = LicenseState.Active, Mode = AccessMode.Full, DaysLeft = 0, PeriodEnd = s.PeriodEnd,
                    AutoRenew = true, PlanLabel = s.PlanLabel,
                    Headline = $"Active · {s.PlanLabel} · renewing",
                    Detail = "Confirming your renewal.",
                    NeedsOnlineCheck = true, Status = s,
                };

            // PeriodEnd and DaysLeft are set to the grace end, so the countdown is to the card
            // deadline, not the paid period.
            case LicenseState.PastDue when s.GraceEnd is { } grace && now < grace:
                return new LicenseView
                {
                    State = LicenseState.PastDue, Mode = AccessMode.Full, DaysLeft = DaysUntil(grace, now),
                    PeriodEnd = grace, AutoRenew = true, PlanLabel = s.PlanLabel,
                    Headline = "Payment failed",
                    Detail = $"Your last renewal payment didn't go through. Update your card by {grace.LocalDateTime:MM/dd/yyyy} to keep all functions.",
                    ShowRenewWarning = true, Status = s,
                };

            case LicenseState.Disabled:
                return Locked(s, LicenseState.Disabled, "License disabled",
                    "This license key was disabled. Contact LORRAZO at support@license-site.example.");

            default:
                // Also catches Active past its end and its grace, PastDue with no GraceEnd or past
                // it, and any other state. All of these show as Expired.
                return Locked(s, LicenseState.Expired, "License expired",
                    "Your subscription has ended. Renew to use all functions; your estimates are still open read-only.");
        }
    }

    private static LicenseView Locked(LicenseStatus s, LicenseState state, string headline, string detail)
        => new()
        {
            State = state, Mode = AccessMode.ReadOnly, DaysLeft = 0, PeriodEnd = s.PeriodEnd, PlanLabel = s.PlanLabel,
            Headline = headline, Detail = detail, ShowRegisterScreen = true, Status = s,
        };

    /// <summary>Whole days left, rounded up, never negative. A period ending in 5 hours is 1 day.</summary>
    public static int DaysUntil(DateTimeOffset end, DateTimeOffset now)
        => end <= now ? 0 : (int)Math.Ceiling((end - now).TotalDays);

    private static string Days(int? n) => n == 1 ? "1 day" : $"{n} days";
}
