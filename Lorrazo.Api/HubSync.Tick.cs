using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Serilog;

namespace Lorrazo.Api;

/// <summary>
/// The company copy of a person's bids.
/// </summary>
public sealed partial class HubSync
{
   /// <summary>What a company copy did this round. Empty if nothing changed.</summary>
   public sealed record TickResult(List<object> Pulled, List<object> NeedsCopy)
   {
      /// <summary>Handed-over bids still waiting for their copy.</summary>
      public List<object> Waiting => NeedsCopy;
   }

   /// <summary>One round: make sure this PC has a key, hand the company key to PCs waiting for it, check the bid locks,
   /// bring edits up and, when asked, pull the company bids down.</summary>
   public async Task<TickResult> Tick(UserRow me, bool pull = false)
   {
      var pulled = new List<object>();   // bids brought in this round
      var needsCopy = new List<object>();
      // When AppPaths.Sales is set, only SalesLinked lets the round run; otherwise HasLock does.
      // Either way, no server call is made and both lists stay empty.
      if (Lorrazo.Data.AppPaths.Sales ? !SalesLinked : !HasLock) return new TickResult(pulled, needsCopy);
      try
      {
         // This PC's own key pair.
         var (myPub, myPriv) = PcKey();

         var me0 = await Call("state");
         // A PC the server doesn't know, or knows by another public key, registers again first.
         // Nothing wrapped for an old key can be opened with this one.
         if (!me0.GetProperty("registered").GetBoolean() ||
             me0.GetProperty("pubOnServer").GetString() != myPub)
         {
            await Call("register", new() { ["pub"] = myPub });
            // Dropping the kept company key makes the check below unwrap it again from myKey, or
            // wait until a team PC wraps it for the new public key.
            core.Settings.Set("hub.key", null);
            key = null;
            me0 = await Call("state");
         }

         KeepState(me0);
         if (!SalesLinked) NoteAccount();
         core.Settings.Set("hub.recoveryPrinted", me0.GetProperty("recoveryPrinted").GetString());
         // Kept only when the server sends an object. Anything else clears the setting.
         core.Settings.Set("hub.teamChange",
            me0.TryGetProperty("teamChange", out var tc) && tc.ValueKind == JsonValueKind.Object ? tc.GetRawText() : null);
         core.Settings.Set("hub.emergency", me0.GetProperty("emergency").GetProperty("on").GetBoolean() ? "1" : "0");

         if (!me0.GetProperty("teamKey").GetBoolean())
         {
            if (me0.GetProperty("isMaster").GetBoolean()) await CreateKey(myPub, me0);
            else
            {
               Stamp(SalesLinked
                  ? "Waiting for your company's LORRAZO BidWise to set up its company key."
                  : "Waiting for the Master user's PC to make the company key.");
               return new TickResult(pulled, needsCopy);
            }

            // Read the state again so it carries the key just made.
            me0 = await Call("state");
            // The emergency flag is taken again because the state was read again.
            core.Settings.Set("hub.emergency",
               me0.GetProperty("emergency").GetProperty("on").GetBoolean() ? "1" : "0");
         }

         // The company key: unwrap ours for this PC.
         var mine = me0.GetProperty("myKey");
         // Unwraps when no key is kept or the server's keyVer differs, so a new company key
         // replaces the old one on the next round.
         if (mine.ValueKind == JsonValueKind.Object &&
             (CompanyKey() == null || core.Settings.Get("hub.keyVer") != mine.GetProperty("keyVer").GetInt32().ToString(CultureInfo.InvariantCulture)))
         {
            KeepKey(HubCrypto.UnwrapMine(myPriv, mine.GetProperty("wrapperPub").GetString(),
                                        mine.GetProperty("wrapped").GetString()));
            // Written only after KeepKey succeeds, so a failed unwrap is tried again next round.
            core.Settings.Set("hub.keyVer", mine.GetProperty("keyVer").GetInt32().ToString(CultureInfo.InvariantCulture));
         }
         else if (CompanyKey() == null)
         {
            Stamp(SalesLinked
               ? "Approved. Waiting for a LORRAZO BidWise PC at your company to open (it hands this PC the Job Bid Board key within a few minutes)."
               : (me0.GetProperty("isMaster").GetBoolean()
                  ? "This PC doesn't have the company key yet. Open another team PC, or use About › License info › Recover company bids."
                  : "Waiting for a team PC to hand over the company key (any team PC that is open does it within a few minutes)."));
            return new TickResult(pulled, needsCopy);
         }

         var ck = CompanyKey()!;

         // A Job Bid Board PC only syncs the company folder. It hands out no keys, checks no
         // locks, and neither uploads nor pulls.
         if (SalesLinked)
         {
            if (!FolderReachable)
            {
               Stamp(CompanyFolder == null
                  ? "Pick your company's shared folder (Settings › Connected) so your bids reach the Job Bid Board."
                  : "The company folder can't be reached right now. Your bids are saved on this PC and go up when it's back.");
               return new TickResult(pulled, needsCopy);
            }
            SyncCompany(me, ck);
            Stamp(null);
            return new TickResult(pulled, needsCopy);
         }

         // Hand the company key to each PC waiting for one (Job Bid Board PCs get the board key).
         var boxes = new List<Dictionary<string, object?>>();
         foreach (var p in me0.GetProperty("pending").EnumerateArray())
         {
            // PCs marked sales get HubCrypto.BoardKey(ck) in place of the company key itself.
            var wrapKey = p.TryGetProperty("sales", out var s) && s.ValueKind == JsonValueKind.True
               ? HubCrypto.BoardKey(ck) : ck;
            var (wrapped, wrapperPub) = HubCrypto.WrapFor(p.GetProperty("pub").GetString()!, wrapKey);
            boxes.Add(new() { ["machineId"] = p.GetProperty("machineId").GetString(), ["wrapped"] = wrapped,
                              ["wrapperPub"] = wrapperPub });
         }
         // One call carries every wrapped key, and none is made when no PC waits.
         if (boxes.Count > 0) await Call("wrap", new() { ["items"] = boxes });

         // Bid locking. A failed lock check must not stop the rest of the round.
         try { await LockTick(); } catch (Exception lex) when (lex is not HubOffline) { Log.Warning(lex, "Company data lock tick"); }

         // Non-team PCs stop here, without uploading or pulling.
         if (!IsTeam)
         {
            if (FolderReachable) SyncCompany(me, ck);   // Basic users only back up.
            Stamp(null);
            return new TickResult(pulled, needsCopy);
         }

         if (!FolderReachable)
         {
            Stamp(CompanyFolder == null
               ? "Pick your company's shared folder (Settings › Backup / restore) so your bids are backed up."
               : "The company folder can't be reached right now. Your bids are saved on this PC and go up when it's back.");
            return new TickResult(pulled, needsCopy);
         }

         // Up.
         await Upload(me, ck, 40);
         await FlushHides();
         if (IsMaster) await RemoveGone();   // only the master removes the company copy of a removed estimate

         // Down: only when asked to pull.
         if (pull) await Pull(me, ck, pulled, needsCopy);

         // A failed company sync stays in cs.error until a later sync succeeds. UserError and
         // HubOffline go on to the handlers below.
         try { SyncCompany(me, ck); core.Settings.Set("cs.error", null); }
         catch (Exception cex) when (cex is not UserError and not HubOffline) { Log.Warning(cex, "Company data sync"); core.Settings.Set("cs.error", cex.Message); }
         Stamp(null);
      }
      catch (HubOffline ex) { core.Settings.Set("hub.online", "0"); Log.Information("Company copy offline: {Msg}", ex.Message); }
      catch (UserError ex) { Stamp(ex.Message); }
      catch (Exception ex) when (ex is CryptographicException or FormatException or KeyNotFoundException or InvalidOperationException)
      {
         // Only these read errors become a status; any other exception goes to the caller.
         // HubOffline leaves the status as it was and only sets hub.online to "0".
         Log.Warning(ex, "Company copy tick failed"); Stamp("The company copy could not be read: " + ex.Message);
      }
      // Every path returns what was gathered so far, so when Pull stops part-way, the bids already
      // imported are still reported.
      return new TickResult(pulled, needsCopy);
   }

   //  Down: pull and unlock ────────────────────────────────

   /// <summary>Brings in the company bids this PC doesn't hold current (at most 20 a round), keeps handed-over bids that
   /// still wait for a key, and applies the cover and return notices.</summary>
   private async Task Pull(UserRow me, byte[] k, List<object> pulled, List<object> waiting)
   {
      var inbox = await Call("inbox");
      int picked = 0;
      foreach (var b in inbox.GetProperty("bids").EnumerateArray())
      {
         var bidId = b.GetProperty("bidId").GetString()!;
         var f = ReadFile(bidId);                 // this PC's copy of the server's file
         var rawMeta = ReadMetaRaw(k, bidId, f?.Meta);

         // Bids still waiting for their key are only listed. They are not unlocked, imported or
         // counted toward the 20.
         if (b.GetProperty("pending").GetBoolean()) { waiting.Add(new { bidId, rawMeta, handedFrom = b.GetProperty("handedFrom").GetString()!, handedBy = b.GetProperty("handedBy").GetString()!, handedAt = Day(b.GetProperty("handedAt").GetString()) }); continue; }

         // A hand-over, cover or return notice ends once the bid is in the inbox again.
         var rid = Guid.ParseExact(bidId, "N");
         var ro = ReadOnlyWhy(rid);
         // Only hand-over, cover and return reasons are cleared; any other read-only reason stays.
         if (ro != null && (ro.StartsWith("Handed over") || ro.StartsWith(CoveredWhy) || ro.StartsWith(BackWhy)))
            SetReadOnly(new[] { bidId }, null);
         var ver = b.GetProperty("version").GetInt32();
         var live = core.Estimates.Row(rid);
         // Skips a bid this PC already owns at this version or later.
         if (live != null && live.Version >= ver && live.OwnerId == me.Id) continue;
         // The local copy is missing or older than the inbox's version, so there is nothing to
         // import yet; a later round tries again.
         if (f == null || f.Version < ver) continue;

         // picked counts imports, so the 21st candidate ends the loop. Bids after it, pending ones
         // included, wait for a later round.
         if (picked++ >= 20) break;                // any more arrive on the next round

         var doc = Open(k, f);
         var coverOf = b.TryGetProperty("coverOf", out var cv) && cv.ValueKind == JsonValueKind.String ? cv.GetString() : null;
         var handedBy = b.TryGetProperty("handedBy", out var hb) && hb.ValueKind == JsonValueKind.String ? hb.GetString() : null;
         // A cover naming this PC's own member id is not a cover here.
         var covering = coverOf != null && coverOf != core.Settings.Get("hub.memberId");
         SetCovering(bidId, covering ? CoverName(inbox, b) : null);
         // The first matching note wins: covering, back from Out of office, handed over, then the
         // user's other computer.
         Import(me, doc, ver, covering ? $"Covering for {CoverName(inbox, b)} (Out of office)"
            : handedBy == "Back from Out of office" ? "Back from Out of office: with the covers' changes"
            : b.TryGetProperty("handedFrom", out var hf) && hf.ValueKind == JsonValueKind.String ? "Handed over from " + hf.GetString()
            : "Synced from your other computer");
         pulled.Add(new { doc.Id, BidNumber = doc.Header.BidNumber ?? "", Version = ver });
      }
      // These notices run even when the loop stopped at 20. They come after it, so for a bid both
      // in the inbox and covered out, the covered reason is the one left.
      if (inbox.TryGetProperty("coveredOut", out var covOut) && covOut.ValueKind == JsonValueKind.Array)
         foreach (var co in covOut.EnumerateArray())
            SetReadOnly(new[] { co.GetProperty("bidId").GetString()! },
               $"Covered by {co.GetProperty("by").GetString()} while you are out. It comes back to you with their changes.");
      if (inbox.TryGetProperty("returned", out var ret) && ret.ValueKind == JsonValueKind.Array)
         foreach (var rt in ret.EnumerateArray())
         {
            SetCovering(rt.GetProperty("bidId").GetString()!, null);
            SetReadOnly(new[] { rt.GetProperty("bidId").GetString()! },
               $"Back with {rt.GetProperty("to").GetString()} (the Out of office ended). Your changes went with it.");
         }
      if (pulled.Count > 0) Log.Information("Company copy brought in {Count} bids", pulled.Count);
   }
}
