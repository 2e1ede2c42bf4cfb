/*
 * Routes UI action names for the team hub and for spreadsheet, import-rule and import-format files
 * to Hub, Gateway, settings and the UI file pickers, and returns plain objects as the reply.
 * HubCall answers null for an action it does not know. ImportCall throws UserError for one. The
 * Need… guards run before each action's side effects and stop it with a UserError. Most hub
 * actions that change something reply with the HubInfo snapshot, so the UI can redraw from a
 * single shape. Settings keys carry state between calls, such as cs.off, hub.leaverShown,
 * hub.paidSignIns and the per-user team formats cache.
 */
using System.Globalization;
using System.Text.Json;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// Every action the app surface can ask for, as JSON. The UI sends { method, args } and gets
/// back JSON; nothing Windows-specific belongs here.
///
/// User-caused problems throw UserError. Nothing here dialogs or exits.
/// </summary>
public sealed partial class ApiHost
{
	/// <summary>The team hub's actions; any other method gives null.</summary>
	private async Task<object> HubCall(string method, JsonElement a)
	{
		switch (method)
		{
			case "hub.info":
				return HubInfo();
			case "hub.companySync":
				return Hub.CompanySyncInfo();
			case "hub.companySyncOn":
				NeedMaster();
				// Passing on=true stores null and on=false stores "1". HubInfo reports companySync
				// as on unless the stored value is exactly "1".
				core.Settings.Set("cs.off", Arg<bool>(a, "on") ? null : "1");
				return Hub.CompanySyncInfo();
			case "hub.restoreRemoved":
				NeedEstimateEdit();
				Hub.RestoreRemoved(S(a, "id"));
				return Hub.CompanySyncInfo();
			case "hub.restoreHistory":
				NeedEstimateEdit();
				Hub.RestoreHistory(S(a, "id"), S(a, "at"));
				return Hub.CompanySyncInfo();
			case "hub.tick":
			case "hub.syncNow":
			{
				// Sync now, or Auto mode, pushes.
				var forcePush = method == "hub.syncNow" || Hub.Mode == "auto";
				// Without edit rights nothing pushes.
				if (!core.CanEditEstimate) forcePush = false;
				// Before the tick, check for a teammate who left.
				var printsFrom = core.User != null ? Hub.CheckLeaver(Me) : 0;
				// Team billing is published before the tick and mirrored after it. Failures other
				// than UserError are only logged, so billing trouble does not stop the sync, while
				// a UserError still reaches the UI.
				try { BillPublish(); } catch (Exception ex) when (ex is not UserError) { Log.Warning(ex, "Team billing publish"); }
				// The tick needs a signed-in user plus, in Sales builds, a linked sales hub, or
				// otherwise Hub.HasLock. Without them an empty TickResult keeps the reply shape
				// the same.
				var tick = ((Lorrazo.Data.AppPaths.Sales ? Hub.SalesLinked : Hub.HasLock) && core.User != null)
					? await Hub.Tick(Me, forcePush)
					: new HubSync.TickResult([], []);
				try { BillMirror(); } catch (Exception ex) when (ex is not UserError) { Log.Warning(ex, "Team billing"); }
				// Backup: every tick reports its state, then runs the weekly backup folder test.
				try { await Hub.ReportBackupState(); }
				catch (Exception ex) { Log.Debug(ex, "Backup state report"); }
				// Every exception except OutOfMemoryException is logged at debug level, so a
				// failed folder test never fails the tick.
				try { await WeeklyBackupTest(); }
				catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Debug(ex, "Weekly backup folder test"); }
				// The leaver field is filled only when CheckLeaver returned a positive count and
				// Leaver has not already been shown.
				return new { pulled = tick.Pulled, waiting = tick.Waiting, hub = HubInfo(), leaver = printsFrom > 0 ? Leaver() : null };
			}
			case "hub.mode":
				Hub.SetMode(S(a, "mode"));
				// Choosing a mode also switches Sync off when it is on, before the backup state is
				// reported again.
				if (Sync.On) Sync.TurnOff();
				try { await Hub.ReportBackupState(); } catch (Exception ex) { Log.Debug(ex, "Backup state report"); }
				return HubInfo();
			case "hub.folder":
				Hub.SetFolder(S(a, "folder"));
				try { await Hub.ReportBackupState(); } catch (Exception ex) { Log.Debug(ex, "Backup state report"); }
				return HubInfo();
			case "hub.pickFolder":
				// The picker starts in the current company folder, or else at the first suggested
				// path.
				return ui.PickFolder("Pick your company's shared folder (OneDrive, Google Drive, Dropbox, Box, or the office server)",
					Hub.CompanyFolder ?? (HubSync.Suggestions().FirstOrDefault().path));
			case "hub.suggest":
				return HubSync.Suggestions().Select(x => new { place = x.place, path = x.path, exists = Directory.Exists(x.path) }).ToList();
			case "hub.makeFolder":
			{
				var p = S(a, "path");
				// Only a path matching one of HubSync.Suggestions, compared without case, may be
				// created here. Any other folder must come through the Browse picker.
				if (!HubSync.Suggestions().Any(x => x.path.Equals(p, StringComparison.OrdinalIgnoreCase)))
					throw new UserError("Pick the folder with Browse….");
				Directory.CreateDirectory(p);
				Hub.SetFolder(p);
				return HubInfo();
			}
			case "hub.accept":
				NeedEstimateEdit();
				// A missing ids argument becomes an empty list rather than null.
				return new { accepted = await Hub.Accept(Me, Arg<List<string>>(a, "ids") ?? []), hub = HubInfo() };
			case "hub.mine":
				NeedTeamKey();
				return Hub.MyBids(Me);
			case "hub.handOver":
				NeedEstimateEdit();
				NeedTeamKey();
				// HandOver yields the owner file and the recipient. The owner file is sent back
				// under the name accepted.
				var (ownerFile, givenTo) = await Hub.HandOver(Me, Arg<List<string>>(a, "ids") ?? [], S(a, "to"));
				return new { accepted = ownerFile, givenTo, hub = HubInfo() };
			case "hub.saveTeamFile":
			{
				NeedTeamKey();
				// Ids that do not parse as a Guid, and Guid.Empty itself, are dropped silently.
				// For example, ["abc", a valid id] leaves one id.
				var ids = (Arg<List<string>>(a, "ids") ?? []).Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToList();
				string defaultName;
				// One id found in Estimates names the file after its bid, for example
				// "AB-1042.cfeteam". Otherwise the count is used, for example "AB-3 bids.cfeteam",
				// which also covers a single id that is not found.
				if (ids.Count == 1 && core.Estimates.Row(ids[0]) is { } one)
					defaultName = $"{core.Initials}-{one.BidNumber}.cfeteam";
				else
					defaultName = $"{core.Initials}-{ids.Count} bids.cfeteam";
				var out2 = ui.SaveFile("Save for a teammate", "BidWise file for a teammate (*.cfeteam)|*.cfeteam", defaultName, core.UserDir("Outbox"));
				// A null path from the save dialog ends the action with a null reply and nothing
				// written.
				if (out2 == null) return null;
				return new { count = Hub.SaveTeamFile(Me, ids, out2), path = out2 };
			}
			case "hub.importTeamFile":
				NeedEstimateEdit();
				// A non-empty path argument skips the open dialog entirely.
				var inPath = S(a, "path") is { Length: > 0 } path0 ? path0
					: ui.OpenFile("Import bids from a teammate", "BidWise file from a teammate (*.cfeteam)|*.cfeteam", core.UserDir("Imports"));
				if (inPath == null) return null;
				return new
				{
					copies = Hub.ImportTeamFile(Me, inPath).Select(g => new { id = g.id, name = g.name }).ToList(),
					hub = HubInfo()
				};
			case "hub.saveVendorFile":
				NeedTeamKey();
				// Invalid file-name characters are removed, not replaced. A null name becomes
				// "Vendors", and a name that is empty after trimming becomes "All", so
				// "Roof/Siding" gives "Vendors - RoofSiding - MM-dd-yyyy.cfevendors".
				var vsafe = string.Join("", (S(a, "name") ?? "Vendors").Split(Path.GetInvalidFileNameChars())).Trim();
				var vout = ui.SaveFile("Export vendors for your team", "Vendors for your team (*.cfevendors)|*.cfevendors",
					$"Vendors - {(vsafe.Length > 0 ? vsafe : "All")} - {DateTime.Now:MM-dd-yyyy}.cfevendors", core.UserDir("Outbox"));
				if (vout == null) return null;
				// A missing vendors argument is saved as an empty JSON array.
				return new { saved = true, count = Hub.SaveVendorFile(Me, S(a, "vendors") ?? "[]", vout), path = vout };
			case "hub.importVendorFile":
				var vin = S(a, "path") is { Length: > 0 } vpIn ? vpIn
					: ui.OpenFile("Import vendors from a teammate", "Vendors from a teammate (*.cfevendors)|*.cfevendors", core.UserDir("Imports"));
				if (vin == null) return null;
				return Hub.ImportVendorFile(vin);
			case "hub.summary":
				NeedMaster();
				return await Hub.Summary();
			case "hub.list":
				NeedMaster();
				return await Hub.List(S(a, "ownerId"));
			case "hub.assign":
				NeedMaster();
				// The JsonElement from Hub is round-tripped through its raw text into a fresh
				// value, so the reply does not share that element's document.
				return JsonSerializer.Deserialize<object>((await Hub.Assign(Arg<List<string>>(a, "ids") ?? [], S(a, "to"))).GetRawText());
			case "hub.log":
				NeedMaster();
				return JsonSerializer.Deserialize<object>((await Hub.HubLog()).GetRawText());
			case "hub.undo":             // reverse one log entry
				NeedMaster();
				return JsonSerializer.Deserialize<object>((await Hub.Undo(Arg<int>(a, "logId"))).GetRawText());
			case "hub.show":
				NeedMaster();
				return JsonSerializer.Deserialize<object>((await Hub.Show(Arg<List<string>>(a, "ids") ?? [])).GetRawText());
			case "hub.restore":
				NeedMaster();
				return JsonSerializer.Deserialize<object>((await Hub.Restore(Arg<List<string>>(a, "ids") ?? [])).GetRawText());
			case "hub.policy":
				NeedMaster();
				await Hub.SetLeavePolicy(S(a, "leavePolicy"));
				return HubInfo();
			case "hub.recoveryCode":
				NeedKeyOwner();
				return new { code = Hub.NewRecoveryCode, company = core.Settings.Get("company.name") };
			case "hub.printed":
				NeedKeyOwner();
				await Hub.Printed();
				return HubInfo();
			case "hub.newRecovery":
				NeedKeyOwner();
				return new { code = await Hub.MakeNewRecovery(), company = core.Settings.Get("company.name") };
			case "hub.emergency":
				NeedKeyOwner();
				await Hub.SetEmergency(Arg<bool>(a, "on"));
				return HubInfo();
			case "hub.bringIn":
				NeedEstimateEdit();
				return new { moved = Hub.BringPersonalIn(), hub = HubInfo() };
			case "hub.recover":
				NeedKeyOwner();
				return new { moved = await Hub.Recover(Me, S(a, "code")), hub = HubInfo() };
			default:
				return null;
		}
	}

	private void NeedTeamKey()
	{
		// The team check comes first, so a non-team user sees the Business message even when no
		// company key is present.
		if (!Hub.IsTeam) throw new UserError("This comes with LORRAZO BidWise Business.");
		if (!Hub.CanLock) throw new UserError("The company key is not on this PC yet. Connect to the internet, wait a minute and try again.");
	}

	/// <summary>If a teammate walked out with our bids: what to say about them, once.</summary>
	private object? Leaver()
	{
		// The notice appears only after hub.leaverDone is "1" and before hub.leaverShown is set.
		// The first call sets it, so later calls return null.
		if (core.Settings.Get("hub.leaverDone") != "1" || core.Settings.Get("hub.leaverShown") == "1") return null;
		return Do(() => core.Settings.Set("hub.leaverShown", "1"), new { company = Hub.CompanyName, policy = Hub.LeavePolicy });
	}

	/// <summary>
	/// Runs the action and then returns the value, which lets a side effect sit inside an
	/// expression.
	/// </summary>
	private static T Do<T>(Action a, T v) { a(); return v; }

	/// <summary>Needs a paid license, and on a team the Master user.</summary>
	private void NeedKeyOwner()
	{
		// Unlike NeedMaster, a paid user who is not on a team passes this guard. On a team, only
		// the Master does.
		if (!Hub.HasLock) throw new UserError("This comes with a paid license.");
		if (Hub.IsTeam && !Hub.IsMaster) throw new UserError("Only your company's Master user can do this.");
	}

	private void NeedMaster()
	{
		// Being the Master is not enough without a team.
		if (!Hub.IsTeam) throw new UserError("The company copy comes with LORRAZO BidWise Business.");
		if (!Hub.IsMaster) throw new UserError("Only your company's Master user can do this.");
	}

	/// <summary>Backup reminder: on an active, unlimited license, from the third counted
	/// sign-in on, the labels of the backups still missing.</summary>
	private List<string>? BackupNag()
	{
		try
		{
			var lic = core.License?.Current;
			// Anything other than an active, unlimited license returns null without counting the
			// sign-in.
			if (lic?.Status?.State != LicenseState.Active || lic.IsLimited) return null;
			// A missing or unreadable count parses as 0. Each counted call stores one more,
			// written in invariant culture so it reads back the same everywhere.
			int.TryParse(core.Settings.Get("hub.paidSignIns"), out var days);
			days++;
			core.Settings.Set("hub.paidSignIns", days.ToString(CultureInfo.InvariantCulture));
			var miss = Hub.Missing();
			// The stored count goes 1, then 2, with null for both. From the third call on, the
			// reminder lists the missing labels, or null when none are missing.
			return days >= 3 && miss.Count > 0 ? miss.Select(m => m.label).ToList() : null;
		}
		catch (Exception e) { Log.Debug(e, "Backup reminder"); return null; }
	}

	/// <summary>
	/// The queued and personalHere fields are 0 off a team, and master is false off a team.
	/// backupWarned is true only when Hub.Missing() is empty.
	/// </summary>
	private object HubInfo() => new
	{
		hub = Hub.IsTeam, master = Hub.IsTeam && Hub.IsMaster,
		mode = Hub.Mode, modeChosen = Hub.ModeChosen,
		key = Hub.KeyReady, online = Hub.Online,
		queued = Hub.IsTeam ? Hub.Queued : 0, last = Hub.Last, error = Hub.Error,
		printed = Hub.RecoveryPrinted,
		printShown = Hub.HasLock && Hub.IsMaster && Hub.NewRecoveryCode != null,
		personal = Hub.IsPersonal,
		personalHere = Hub.IsTeam ? Hub.PersonalBidsHere : 0,
		emergency = Hub.EmergencyOn,
		emergencyOff = core.Settings.Get("hub.emergencyOff") == "1",
		missingBackup = Hub.Missing().Select(m => m.label).ToList(),
		backupWarned = Hub.Missing().Count == 0,
		level = Hub.Level(),
		syncOn = Sync.On, folder = Hub.CompanyFolder, folderOk = Hub.FolderReachable,
		teamChange = Hub.IsMaster ? Hub.TeamChange : null,
		reprintSnoozed = Hub.ReprintSnoozed,
		backupTestAt = core.Settings.Get("backup.testAt"),
		backupCheckBad = core.Settings.Get("backup.testBad"),
		lockBad = Hub.EmergencyOn && Hub.IsMaster && core.Settings.Get("lock.emNotice") == null,
		lockLast = Hub.LockLast, lockError = core.Settings.Get("lock.error"),
		canLock = Hub.CanLock, companySync = core.Settings.Get("cs.off") != "1",
		companySyncLast = core.Settings.Get("cs.last"), companySyncIn = core.Settings.Get("cs.in"),
		companySyncError = core.Settings.Get("cs.error"),
		company = Hub.IsTeam ? Hub.CompanyName : null, leavePolicy = Hub.LeavePolicy,
		memberId = Hub.MemberId
	};

	/// <summary>Spreadsheet import, team import formats, and import rules and format files.</summary>
	private async Task<object?> ImportCall(string method, JsonElement a)
	{
		switch (method)
		{
			case "xin.read":
			{
				var name = S(a, "name");
				byte[] data;
				// Base64 that does not decode is reported as a UserError naming the file.
				try { data = Convert.FromBase64String(S(a, "data")); }
				catch (FormatException) { throw new UserError($"\"{name}\" could not be read. Try opening it again."); }
				// Empty input is rejected before the size limit is checked.
				if (data.Length == 0) throw new UserError($"\"{name}\" is empty.");
				if (data.Length > MaxFileBytes)
					throw new UserError($"\"{name}\" is larger than 25 MB. Export only the takeoff sheet, or save it as CSV.");
				try
				{
					// InvalidDataException from the reader becomes a UserError carrying its
					// message.
					var book = SpreadsheetReader.Read(data, name, Arg<string>(a, "sep"));
					return new
					{
						kind = book.Kind, separator = book.Separator,
						sheets = book.Sheets.Select(s => new { name = s.Name, rows = s.Rows, cut = s.Cut })
					};
				}
				catch (InvalidDataException ex) { throw new UserError(ex.Message); }
			}
			case "xin.teamGet":
			{
				// Without a license, the cached formats are shown with notice=true and no network
				// call is made.
				if (core.License == null)
					return new { formats = Cached(), ok = false, notice = true, message = "Team formats need a license with a team (About › License info)." };
				var res = await Gateway.TeamAsync("formats", null);
				if (res.Ok && res.Data is { } got)
				{
					// A successful fetch replaces this user's cache with the raw text of the
					// formats property, which Cached reads when offline.
					core.Settings.Set(TeamFormatsCache, got.GetProperty("formats").GetRawText(), Me.Id);
					return got;
				}
				Log.Information("Team formats not loaded: {Code} {Msg}", res.ErrorCode, res.Message);
				// Only an "offline" error code sets notice and the "last sync" message. Any other
				// failure gets the team-license message.
				var offline = res.ErrorCode == "offline";
				return new
				{
					formats = Cached(), ok = false, notice = offline,
					message = offline ? "Offline: showing the team formats from the last sync." : "Team formats are for licenses with a team. Your own formats still work."
				};
			}
			case "xin.teamSave":
			{
				var res = await Gateway.TeamAsync("formats-save", new Dictionary<string, object> { ["format"] = Arg<JsonElement>(a, "format") });
				var saved = (JsonElement)Reply(res, false);
				// The formats list returned after a save refreshes the per-user cache, so Cached
				// matches the server's latest list.
				core.Settings.Set(TeamFormatsCache, saved.GetProperty("formats").GetRawText(), Me.Id);
				return saved;
			}
			case "xin.teamDelete":
			{
				var res = await Gateway.TeamAsync("formats-delete", new Dictionary<string, object> { ["id"] = S(a, "id") });
				var left = (JsonElement)Reply(res, false);
				core.Settings.Set(TeamFormatsCache, left.GetProperty("formats").GetRawText(), Me.Id);
				return left;
			}
			case "rules.exportFile":
			{
				var rulesOut = ui.SaveFile("Export Import Rules", "BidWise import rules (*.cferules)|*.cferules",
					$"Import Rules {DateTime.Today:yyyy-MM-dd}.cferules", core.UserDir("Exports"));
				if (rulesOut == null) return null;
				// The rules are wrapped with a lorrazoImportRules marker, which rules.importFile
				// checks before it accepts a file.
				File.WriteAllText(rulesOut, JsonSerializer.Serialize(new { lorrazoImportRules = 1, rules = Arg<JsonElement>(a, "rules") }, Json));
				return rulesOut;
			}
			case "rules.saveReady":
			{
				// Unlike the other exports, invalid characters are replaced with '_' here.
				// ReadyExt is appended unless the name already ends with it, compared without
				// case.
				var readyName = string.Concat(S(a, "fileName").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
				if (!readyName.EndsWith(ReadyExt, StringComparison.OrdinalIgnoreCase)) readyName += ReadyExt;
				var readyOut = ui.SaveFile("Save BidWise-Ready takeoff", "BidWise-Ready takeoff (*.cfetakeoff)|*.cfetakeoff", readyName, core.UserDir("Exports"));
				if (readyOut == null) return null;
				File.WriteAllText(readyOut, S(a, "text"));
				return readyOut;
			}
			case "rules.importFile":
			{
				var rulesIn = ui.OpenFile("Import rules file", "BidWise import rules (*.cferules)|*.cferules|All files|*.*", core.UserDir("Imports"));
				if (rulesIn == null) return null;
				try
				{
					using var doc = JsonDocument.Parse(File.ReadAllText(rulesIn));
					// A file is accepted only with the marker property and a rules value that is a
					// JSON object. Clone keeps the value usable after the document is disposed.
					if (doc.RootElement.TryGetProperty("lorrazoImportRules", out _)
						&& doc.RootElement.TryGetProperty("rules", out var rules) && rules.ValueKind == JsonValueKind.Object)
						return rules.Clone();
				}
				catch (JsonException) { }
				// Malformed JSON falls through to this same message as a well-formed file without
				// the marker.
				throw new UserError($"\"{Path.GetFileName(rulesIn)}\" is not a BidWise Import Rules file. Ask for the file made with Import Rules › Export rules to a file.");
			}
			case "xin.exportFormat":
			{
				// Invalid characters are removed. A name left empty falls back to "Import format".
				var fsafe = string.Concat(S(a, "name").Split(Path.GetInvalidFileNameChars())).Trim();
				var formatOut = ui.SaveFile("Share import format", "BidWise import format (*.cfeformat)|*.cfeformat",
					(fsafe.Length > 0 ? fsafe : "Import format") + ".cfeformat", core.UserDir("Exports"));
				if (formatOut == null) return null;
				File.WriteAllText(formatOut, JsonSerializer.Serialize(new { lorrazoImportFormat = 1, format = Arg<JsonElement>(a, "format") }, Json));
				return formatOut;
			}
			case "xin.importFormat":
			{
				var formatIn = ui.OpenFile("Import format file", "BidWise import format (*.cfeformat)|*.cfeformat|All files|*.*", core.UserDir("Imports"));
				if (formatIn == null) return null;
				try
				{
					using var doc = JsonDocument.Parse(File.ReadAllText(formatIn));
					if (doc.RootElement.TryGetProperty("lorrazoImportFormat", out _)
						&& doc.RootElement.TryGetProperty("format", out var format) && format.ValueKind == JsonValueKind.Object)
						return format.Clone();
				}
				catch (JsonException) { }
				throw new UserError($"\"{Path.GetFileName(formatIn)}\" is not a BidWise import format file. Ask for the file made with Saved formats › Share….");
			}
			default:
				// Unlike HubCall, an unknown action here is an error rather than a null reply.
				throw new UserError("Unknown action: " + method);
		}
	}

	/// <summary>The team formats last fetched for this user, or an empty list.</summary>
	private JsonElement Cached()
	{
		var raw = core.Settings.Get(TeamFormatsCache, Me.Id);
		// A blank or unparseable cache yields an empty JSON array instead of an error.
		try { return JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "[]" : raw).RootElement.Clone(); }
		catch (JsonException) { return JsonDocument.Parse("[]").RootElement.Clone(); }
	}

	/// <summary>
	/// True when a current license exists and the personal view is not shown.
	/// </summary>
	private bool JfBusiness => core.License?.Current != null && !core.ShownPersonal;

	private bool JfNotMaster => Hub.IsTeam && !Hub.IsMaster;

	private string JfUploadDir
	{
		get
		{
			var dir = Path.Combine(Path.GetTempPath(), "LORRAZO Job Folder uploads");
			// The folder is created on every read. CreateDirectory does nothing when the folder
			// already exists.
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
