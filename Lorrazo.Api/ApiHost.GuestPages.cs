/*
 * Handles two groups of calls from the app: the Rate Me and Recommend Us feedback screens, and
 * guest pages for outside estimating companies. For feedback, FeedbackCall sends ratings, contacts
 * and invites through Gateway and then rebuilds the screen state with RateMeState and Build, which
 * keep per-user settings under "rateme.*" that CountSignIn and Usage also read and write. For
 * guest pages, GuestCall checks the license, turns each action into a data dictionary and posts it
 * to "guest/<action>", emailing a guest code when the reply carries one. GuestPull fetches guest
 * updates, applies them to the Board, and for ready bids calls GuestTakeoff to file the takeoff
 * pack into the bid's Job Folder, where ReadyPack later finds it.
 */
using Lorrazo.Calc;using Lorrazo.Data;using Lorrazo.Licensing;using System.Text.Json;using Serilog;
namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// Any method not matched here returns null.
    /// </summary>
    async Task<object?> FeedbackCall(string method,JsonElement a){
        switch(method){
            case "rateme.state":return await RateMeState();
            // Reads "remindDays" without going online, so it comes from the cached or default
            // rules and falls back to 14. It stores the wake-up time in round-trip "o" form, which
            // Build parses with RoundtripKind; for example, remindDays 30 keeps prompt false for
            // the next 30 days.
            case "rateme.snooze":{int days=(await RateMeState(false)).Rules.TryGetProperty("remindDays",out var d)&&d.TryGetInt32(out var n)?n:14;core.Settings.Set("rateme.snooze",DateTime.UtcNow.AddDays(days).ToString("o"),Me.Id);return true;}
            case "rateme.rate":{
                var u=Me;int stars=Arg<int>(a,"stars");
                if(stars<1||stars>5)throw new UserError("Pick 1 to 5 stars.");
                var usage=Usage(u);
                // Besides the form, the rating carries the user's name, email, company and usage
                // counts from Usage, plus the app version.
                var r=await Gateway.FeedbackAsync("rate",new(){["username"]=u.Username,["stars"]=stars,["comment"]=S(a,"comment"),["uses"]=Arg<List<string>>(a,"uses")??[],
                    ["showName"]=S(a,"showName"),["publicOk"]=Arg<bool>(a,"publicOk"),["contactOk"]=Arg<bool>(a,"contactOk"),["role"]=S(a,"role"),
                    ["firstName"]=u.FirstName,["lastName"]=u.LastName,["email"]=u.Email,["company"]=core.Settings.Get("company.name"),
                    ["signIns"]=usage.SignIns,["quotes"]=usage.Quotes,["daysUsed"]=usage.Days,["appVersion"]=AppCore.Version});
                if(!r.Ok)throw new UserError(r.Message??"Your rating could not be sent. Try again.");
                Log.Information("Rate Me: {Stars} stars sent",stars);
                // Builds the new state from the server's reply, which Build also caches, so no
                // second round trip is needed.
                return await RateMeState(r.Data);
            }
            case "rateme.contact":{
                var r=await Gateway.FeedbackAsync("contact",new(){["username"]=Me.Username,["phone"]=S(a,"phone")});
                return Reply(r,false);
            }
            case "contact.send":{
                var r=await Gateway.FeedbackAsync("contact",new(){["username"]=Me.Username,["phone"]=S(a,"phone"),["message"]=S(a,"message")});
                return Reply(r,false);
            }
            case "rateme.click":
                // A best-effort notice with a 5-second limit: errors and timeouts are logged at
                // debug level only, and the call always returns true.
                if(core.License!=null)try{await core.License.FeedbackAsync("click",new(){["site"]=S(a,"site")}).WaitAsync(TimeSpan.FromSeconds(5));}catch(Exception ex){Log.Debug(ex,"Review click");}
                return true;
            // Returns the same state as "rateme.state"; both screens share one view.
            case "refer.state":return await RateMeState();
            case "refer.invite":return await ReferInvite(a);
            case "refer.send":{
                // The invite is registered first, so if ReferInvite throws, no email goes out. As
                // used here, SendMail returns null on success and a message on failure, and the
                // sender gets a copy only when copyMe is set.
                var state=await ReferInvite(a);
                var mail=core.SendMail(S(a,"friendEmail"),S(a,"subject"),S(a,"body"),Arg<bool>(a,"copyMe")?Me.Email:null);
                if(mail!=null)return new{ok=false,message=mail,invite=state};
                Log.Information("Recommend Us: email sent");
                return new{ok=true,message=default(string),invite=state};
            }
        }
        return null;
    }
    async Task<object> ReferInvite(JsonElement a){
        var u=Me;
        var r=await Gateway.FeedbackAsync("invite",new(){["username"]=u.Username,["firstName"]=u.FirstName,["lastName"]=u.LastName,["email"]=u.Email,
            ["friendName"]=S(a,"friendName"),["friendEmail"]=S(a,"friendEmail"),["friendCompany"]=S(a,"friendCompany")});
        if(!r.Ok)throw new UserError(r.Message??"Your friend could not be added. Try again.");
        // Shows the updated state (code, link, referrals) from the reply.
        return await RateMeState(r.Data);
    }
    /// How much the app has been used.
    RateMeUsage Usage(UserRow me){
        // The sign-in count is kept as text in settings; a missing or unparsable value counts as
        // 0.
        int signIns=int.TryParse(core.Settings.Get("rateme.signins",me.Id),out var s)?s:0;
        // Counts only the user's own estimates and leaves out sample ones.
        int quotes=core.Db.Estimates.Count(x=>x.OwnerId==me.Id&&!x.IsSample);
        // With no recorded first-use date, "now" is used, so the days used come out as 0.
        var first=DateTime.TryParse(core.Settings.Get("rateme.first",me.Id),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out var fd)?fd:DateTime.UtcNow;
        // Whole days are truncated and clamped at 0, so a first-use date 10.7 days ago gives 10,
        // and a future date gives 0.
        return new(signIns,quotes,Math.Max(0,(int)(DateTime.UtcNow-first).TotalDays));
    }
    /// <summary>
    /// Counts a sign-in and records the first-use date only once. Any failure is logged at debug
    /// level and ignored.
    /// </summary>
    void CountSignIn(UserRow u){
        try{
            int n=int.TryParse(core.Settings.Get("rateme.signins",u.Id),out var s)?s:0;
            core.Settings.Set("rateme.signins",(n+1).ToString(System.Globalization.CultureInfo.InvariantCulture),u.Id);
            if(string.IsNullOrEmpty(core.Settings.Get("rateme.first",u.Id)))core.Settings.Set("rateme.first",DateTime.UtcNow.ToString("o"),u.Id);
        }catch(Exception ex){Log.Debug(ex,"Rate Me sign-in count");}
    }
    /// <summary>
    /// With online true and a license present, asks the server for state with an 8-second limit. A
    /// failure or a not-Ok reply leaves data null, so Build falls back to the cached copy.
    /// </summary>
    async Task<RateMeView> RateMeState(bool online){
        JsonElement? data=null;
        if(online&&core.License!=null)try{var r=await core.License.FeedbackAsync("state",new(){["username"]=Me.Username}).WaitAsync(TimeSpan.FromSeconds(8));if(r.Ok)data=r.Data;}catch(Exception ex){Log.Information("Rate Me state offline: {Msg}",ex.Message);}
        return Build(data);
    }
    /// <summary>
    /// A call with no argument goes online; passing a reply's data builds from it directly.
    /// </summary>
    async Task<object> RateMeState(JsonElement? fresh=null)=>fresh==null?(await RateMeState(true)).Body:Build(fresh).Body;
    RateMeView Build(JsonElement? data){
        var u=Me;
        // Fresh data replaces the cache; otherwise the cached text is parsed, and a corrupt cache
        // is ignored as if empty.
        if(data!=null)core.Settings.Set("rateme.cache",data.Value.GetRawText(),u.Id);
        else{var c=core.Settings.Get("rateme.cache",u.Id);if(!string.IsNullOrEmpty(c))try{data=JsonSerializer.Deserialize<JsonElement>(c);}catch(JsonException){}}
        // Without server rules, the defaults are turned into JSON so that Rule reads both the same
        // way.
        var rules=data!=null&&data.Value.TryGetProperty("rules",out var r)?r:JsonSerializer.SerializeToElement(RateMeDefaults);
        // A rule that is missing or not an int uses the default given at the call.
        int Rule(string k,int def)=>rules.TryGetProperty(k,out var v)&&v.TryGetInt32(out var n)?n:def;
        // A JSON null is treated the same as a missing field.
        JsonElement? Field(string k)=>data!=null&&data.Value.TryGetProperty(k,out var v)&&v.ValueKind!=JsonValueKind.Null?v:null;
        var usage=Usage(u);
        var review=Field("review");
        // Because && binds tighter than ||, the default is (10 sign-ins or 3 quotes) and at least
        // 7 days. For example, 12 sign-ins after 5 days stays locked, and at 7 days it unlocks. An
        // existing review or the stored flag unlocks at once.
        var unlocked=core.Settings.Get("rateme.unlocked",u.Id)=="1"||review!=null||(usage.SignIns>=Rule("signIns",10)||usage.Quotes>=Rule("quotes",3))&&usage.Days>=Rule("minDays",7);
        // Stores the unlock, so it stays even if the counts or rules change later.
        if(unlocked)core.Settings.Set("rateme.unlocked","1",u.Id);
        // With no snooze stored, MinValue is used, so the prompt is never held back.
        var snoozed=DateTime.TryParse(core.Settings.Get("rateme.snooze",u.Id),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind,out var sz)?sz:DateTime.MinValue;
        string ln=(u.LastName??"").Trim();
        // The prompt shows only when unlocked, not yet reviewed and past any snooze. The credit is
        // the first name plus the last initial, for example "Ana Lopez" becomes "Ana L.", or just
        // "Ana" with no last name.
        return new RateMeView(rules,new{
            unlocked,
            prompt=unlocked&&review==null&&DateTime.UtcNow>=snoozed,
            teamConfigured=data!=null&&core.License!=null,
            signIns=usage.SignIns,quotes=usage.Quotes,daysUsed=usage.Days,
            rules,review,code=Field("code"),link=Field("link"),referrals=Field("referrals"),
            me=new{u.FirstName,u.LastName,u.Email,company=core.Settings.Get("company.name")??""},
            credit=(u.FirstName+" "+(ln.Length>0?ln[..1].ToUpperInvariant()+".":"")).Trim(),
            mailReady=core.MailConfigured,
        });
    }
    // -------- Guest pages for estimating companies (paid Team)
    async Task<object?> GuestCall(string method,JsonElement a){
        // In the AppPaths.Sales build, guest pages are refused outright.
        if(Lorrazo.Data.AppPaths.Sales)throw new UserError("Guest pages for estimating companies are set up in LORRAZO BidWise.");
        var paid=core.License?.Current.Status;
        // A license status is required; without a team license, only ShownPersonal gets past the
        // next check.
        if(paid==null)throw new UserError("Guest pages for estimating companies need your LORRAZO BidWise license key.");
        if(!core.ShownPersonal&&!paid.IsTeam)throw new UserError("Guest pages for estimating companies need your company's LORRAZO BidWise Business team.");
        // A pull is handled on its own and ignores "action".
        if(method=="bb.guestPull")return await GuestPull();
        string act=S(a,"action");
        var data=new Dictionary<string,object?>();
        switch(act){
            case "invite":
                // Limited mode blocks invite, request, answer, code and remove. List, seen,
                // contract, pickContract, send and unsend are not checked here.
                if(core.Limited)throw new UserError(LimitedMessage);
                data["name"]=S(a,"name").Trim();data["email"]=S(a,"email").Trim();
                var appr=Approval(a);if(appr!=null)data["approval"]=appr;
                break;
            case "request":
                if(core.Limited)throw new UserError(LimitedMessage);
                foreach(var f in new[]{"name","contact","email","phone","why","bidNo","bidProject"})data[f]=S(a,f).Trim();
                break;
            case "answer":
                if(core.Limited)throw new UserError(LimitedMessage);
                data["id"]=S(a,"id");data["op"]=S(a,"op");data["text"]=S(a,"text");data["email"]=S(a,"email").Trim();
                // For an approve answer, the approval fields are merged into the top level, while
                // an invite nests them under "approval".
                if(S(a,"op")=="approve"){var ap=Approval(a);if(ap!=null)foreach(var kv in ap)data[kv.Key]=kv.Value;}
                break;
            case "contract":{
                data["id"]=S(a,"id");
                // Returns early with the saved file, so the contract request never reaches the
                // shared post further down.
                var pdf=await Gateway.TeamAsync("guest/contract",data);
                if(!pdf.Ok)throw new UserError(pdf.Message??"The contract file could not be opened.");
                var d=pdf.Data!.Value;
                var dir=Path.Combine(core.Paths.Root,"Estimating company contracts");
                Directory.CreateDirectory(dir);
                // Invalid file-name characters are removed by splitting on them and joining the
                // pieces. A file already there with the same name is overwritten.
                var file=Path.Combine(dir,string.Concat((d.GetProperty("name").GetString()??"contract.pdf").Split(Path.GetInvalidFileNameChars())));
                await File.WriteAllBytesAsync(file,Convert.FromBase64String(d.GetProperty("data").GetString()??""));
                ui.Open(file);
                return new{name=Path.GetFileName(file)};
            }
            case "pickContract":{
                // Only picks the file and checks its size; the file is read later by Approval
                // through the "file" argument.
                var f=ui.OpenFile("Pick the signed contract","PDF or picture (*.pdf;*.jpg;*.jpeg;*.png)|*.pdf;*.jpg;*.jpeg;*.png",null);
                if(f==null)return null;
                var bytes=new FileInfo(f).Length;
                if(bytes>4_000_000)throw new UserError("That file is over 4 MB. Attach a smaller PDF of the contract.");
                return new{name=Path.GetFileName(f),path=f,size=bytes};
            }
            case "code":case "remove":
                if(core.Limited)throw new UserError(LimitedMessage);
                data["id"]=S(a,"id");break;
            case "send":{
                // The bid must still be on the board and be handed to a named estimating company.
                var bid=Board.One(Arg<Guid>(a,"id"))??throw new UserError("That bid is not on the Job Bid Board any more.");
                if(bid.TakeoffBy!="company"||string.IsNullOrWhiteSpace(bid.Company))throw new UserError(bid.No+" is not sent out to an estimating company.");
                data["company"]=bid.Company;data["bid"]=GuestBidOf(bid);
                data["who"]=new{bid.Sales};
                // Changed files and fields are sent only when at least one non-empty name is
                // listed.
                if(a.ValueKind==JsonValueKind.Object&&a.TryGetProperty("change",out var ch)&&ch.ValueKind==JsonValueKind.Object){
                    string[] M(string k)=>ch.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.Array?v.EnumerateArray().Select(x=>x.GetString()??"").Where(s=>s.Length>0).ToArray():[];
                    var files=M("files");var fields=M("fields");
                    if(files.Length+fields.Length>0)data["change"]=new{files,fields,by=core.User?.FullName??""};
                }
                break;}
            case "unsend":data["bidId"]=Arg<Guid>(a,"id").ToString();break;
            case "list":case "seen":break;
            default:throw new UserError("Unknown guest page action.");
        }
        // Every action that did not return above is posted as "guest/<action>".
        var reply=await Gateway.TeamAsync("guest/"+act,data);
        if(!reply.Ok)throw new UserError(reply.Message??"The license server did not accept the request.");
        // Invite, code and answer replies that hold a code lead to a guest-code email. The
        // recipient comes from the form for an invite, from the reply's company for an answer, and
        // otherwise from the reply's companies list by id.
        if(act is "invite"or"code"or"answer"){
            if(reply.Data is{}d&&d.TryGetProperty("code",out var code)){
                var url=d.TryGetProperty("url",out var u)?u.GetString()??"":"";
                var gc=act=="invite"?(name:S(a,"name").Trim(),email:S(a,"email").Trim())
                    :act=="answer"&&d.TryGetProperty("company",out var who)?(name:who.GetProperty("name").GetString()??"",email:who.GetProperty("email").GetString()??"")
                    :GuestOf(d,S(a,"id"));
                var (subject,body)=GuestCodeMail(gc.name,code.GetString()!,url,gc.email);
                // The email is sent only if there is an address and email has passed its test. A
                // send exception becomes the message, and the mail text is returned either way.
                var mailed=gc.email.Length==0?"No email address.":!core.MailTested?"Email is not set up yet (Settings › Email › Send test)."
                    :null;
                if(mailed==null)try{mailed=core.SendMail(gc.email,subject,body);}catch(Exception ex){mailed=ex.Message;}
                return new{data=reply.Data,sent=mailed==null,message=mailed,mail=new{to=gc.email,subject,body}};
            }
        }
        return new{data=reply.Data};
    }
    /// Builds the approval (ticks, signature and contract file) from the approve form.
    Dictionary<string,object?>? Approval(JsonElement a){
        // Returns null when the form has no approval object, so callers add nothing.
        if(!a.TryGetProperty("approval",out var x)||x.ValueKind!=JsonValueKind.Object)return null;
        // A tick counts only if it is the JSON literal true.
        bool T(string k)=>x.TryGetProperty(k,out var v)&&v.ValueKind==JsonValueKind.True;
        var approval=new Dictionary<string,object?>{
            ["ticks"]=new{contract=T("contract"),approved=T("approved"),prices=T("prices")},
            ["signed"]=S(x,"signed").Trim(),["initials"]=S(x,"initials").Trim(),["contractDate"]=S(x,"contractDate"),
            ["pc"]=Environment.MachineName,
        };
        var file=S(x,"file");
        if(file.Length>0){
            // The picked path is checked again here, because the file may have moved since
            // pickContract.
            if(!File.Exists(file))throw new UserError("The contract file was not found. Attach it again.");
            var bytes=File.ReadAllBytes(file);
            if(bytes.Length>4_000_000)throw new UserError("That file is over 4 MB. Attach a smaller PDF of the contract.");
            var ext=Path.GetExtension(file).ToLowerInvariant();
            // The type comes from the extension: .pdf and .png are named, and anything else is
            // labelled JPEG.
            approval["file"]=new{name=Path.GetFileName(file),type=ext==".pdf"?"application/pdf":ext==".png"?"image/png":"image/jpeg",data=Convert.ToBase64String(bytes)};
        }
        return approval;
    }
    /// <summary>
    /// The bid fields sent to the guest page; "send.what" becomes a list with empty items dropped,
    /// or null if not set.
    /// </summary>
    static object GuestBidOf(BidBoard.Bid b)=>new{
        id=b.Id.ToString(),b.No,b.Project,b.Location,b.Gc,b.Due,b.DueTime,b.Walk,b.WalkTime,
        b.Size,b.BuildingType,b.Scope,b.Sections,b.Notes,what=b.More.GetValueOrDefault("send.what")?.Split(',',StringSplitOptions.RemoveEmptyEntries).ToList(),
        b.Expected,b.SentBy,
    };
    /// <summary>
    /// Finds the company by id in the reply. If there is no match, ("", "") leads GuestCall to
    /// report "No email address."
    /// </summary>
    static (string name,string email) GuestOf(JsonElement d,string id){
        if(d.TryGetProperty("companies",out var list))foreach(var c in list.EnumerateArray())if(c.GetProperty("id").GetString()==id)return(c.GetProperty("name").GetString()??"",c.TryGetProperty("email",out var e)?e.GetString()??"":"");
        return("","");
    }
    /// The email that carries the guest code.
    (string subject,string body) GuestCodeMail(string name,string code,string url,string email){
        // Used in both the body and the subject of the email.
        var company=core.Settings.Get("company.name")??"Our company";
        var body=$"Hello {name},\r\n\r\n"
            +$"{company} opened a guest page for you, so you can see the takeoffs we send you and tell us where each one stands.\r\n\r\n"
            +$"1. Open {url}\r\n"
            +$"2. Type this guest code: {code}\r\n"
            +$"3. Type this email address: {email}\r\n"
            +"4. Open a bid and press Received, Taking off, Takeoff complete or Can't do it (with a short note)\r\n\r\n"
            +"You see only the bids we send to you: no prices and no GC contacts. Plans and files still come by email or our shared folder.\r\nKeep this code private. If you get a new code, the old one stops working.\r\n";
        return("Your guest page code for "+company+": "+code,body);
    }
    /// <summary>
    /// Each update is handled on its own: an invalid bidId is skipped, and a failing update is
    /// logged without stopping the rest. "applied" counts updates that ApplyGuest accepted, and
    /// "ready" lists the bid numbers whose takeoffs were filed.
    /// </summary>
    async Task<object?> GuestPull(){
        var reply=await Gateway.TeamAsync("guest/pull",new());
        if(!reply.Ok)throw new UserError(reply.Message??"The license server did not accept the request.");
        int n=0;var ready=new List<string>();
        if(reply.Data is{}d&&d.TryGetProperty("updates",out var list))
            foreach(var u in list.EnumerateArray()){
                if(!Guid.TryParse(u.TryGetProperty("bidId",out var j)?j.GetString():null,out var id))continue;
                try{if(Board.ApplyGuest(id,u.TryGetProperty("guest",out var g)?g.GetString():null,u.TryGetProperty("status",out var st)?st.GetString():null,u.TryGetProperty("note",out var nt)?nt.GetString():null,u.TryGetProperty("who",out var w)?w.GetString():null))n++;}
                catch(Exception ex){Serilog.Log.Warning(ex,"Guest page update for {Bid}",id);}
                if(u.TryGetProperty("ready",out var rd)&&rd.ValueKind==JsonValueKind.True)
                    try{if(await GuestTakeoff(id)is{}num)ready.Add(num);}
                    catch(Exception ex){Serilog.Log.Warning(ex,"BidWise-Ready takeoff for {Bid}",id);}
            }
        return new{applied=n,ready};
    }
    /// Files one LORRAZO takeoff report into the bid's Job Folder and marks the board.
    async Task<string?> GuestTakeoff(Guid id){
        // A missing or deleted bid is skipped and not reported as ready.
        var b=Board.One(id);if(b==null||b.Deleted!=null)return null;
        var reply=await Gateway.TeamAsync("guest/takeoff",new(){["bidId"]=id.ToString()});
        if(!reply.Ok)throw new UserError(reply.Message??"The license server did not accept the request.");
        // A reply without a pack string, or with the wrong kind or no rows array, files nothing.
        if(!reply.Data.HasValue||!reply.Data.Value.TryGetProperty("pack",out var pk)||pk.ValueKind!=JsonValueKind.String)return null;
        var payload=pk.GetString()!;using var pack=JsonDocument.Parse(payload);
        if(pack.RootElement.GetProperty("kind").GetString()!="bidwise-ready-takeoff"||!pack.RootElement.TryGetProperty("rows",out var rowsEl)||rowsEl.ValueKind!=JsonValueKind.Array)return null;
        // Rows whose isSubLine is true are sub-lines; for example, 10 rows with 3 marked give 7
        // lines and 3 subs.
        int lines=rowsEl.EnumerateArray().Count(x=>!(x.TryGetProperty("isSubLine",out var s)&&s.ValueKind==JsonValueKind.True));
        int subs=rowsEl.GetArrayLength()-lines;
        var file=pack.RootElement.GetProperty("file").GetString();
        var name=file is{Length:>0}?JobFolder.SafeName(file):"takeoff.pdf";
        //File the takeoff itself into the bid's Job Folder
        var opts=JsonDocument.Parse(JsonSerializer.Serialize(new{id,bid=b.No,project=b.Project})).RootElement;
        var jf=JfOf(opts,true);
        var by="LORRAZO Estimating";
        // The raw pack is filed as UTF-8 text with Source "lorrazo-ready", which ReadyPack later
        // searches for.
        var raw=JobFolder.SafeName(b.No+" BidWise-Ready takeoff.cfetakeoff");
        jf.AddBytes(System.Text.Encoding.UTF8.GetBytes(payload),raw,new JobFolder.AddOptions{Folder="Takeoff & seaming",By=by,Source="lorrazo-ready",AllowDup=true,
            Note="From LORRAZO Estimating · checked by "+pack.RootElement.GetProperty("checkedBy").GetString()});
        //The same takeoff as a PDF
        if(pack.RootElement.GetProperty("pdf").GetString() is{Length:>0}pdf)
            try{jf.AddBytes(Convert.FromBase64String(pdf),name.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)?name:name+".pdf",new JobFolder.AddOptions{Folder="Takeoff & seaming",By=by,Source=(pack.RootElement.GetProperty("source").GetString() is{Length:>0}s?s.ToLowerInvariant():"callidus"),AllowDup=true});}
            catch(FormatException ex){Serilog.Log.Warning(ex,"LORRAZO takeoff report PDF of {Bid}",id);}
        JfDone(opts,jf,null);
        // Marks the bid ready with the line and sub-line counts, the checker (defaulting to
        // LORRAZO Estimating) and the raw file name.
        Board.MarkReady(id,pack.RootElement.GetProperty("file").GetString(),lines,subs,pack.RootElement.GetProperty("checkedBy").GetString() is{Length:>0}ck?ck:"LORRAZO Estimating",raw);
        return b.No;
    }
    /// The LORRAZO takeoff filed in the bid's Job Folder, with its revision and the revision last applied.
    object? ReadyPack(Guid id){
        var b=Board.One(id);if(b==null)return null;
        if(!b.More.TryGetValue("lorrazo.ready",out var payload)||payload==null)return null;
        var opts=JsonDocument.Parse(JsonSerializer.Serialize(new{id,bid=b.No,project=b.Project})).RootElement;
        var jf=JfOf(opts,true);
        var f=jf.Live.Where(x=>x.Current&&x.Source=="lorrazo-ready").OrderByDescending(x=>x.Added).FirstOrDefault()
            ??throw new UserError("The LORRAZO takeoff file for "+b.No+" is not in its Job Folder on this PC yet. Open the Job Folder, or ask LORRAZO to send it again.");
        using var pk=JsonDocument.Parse(File.ReadAllText(jf.PathOf(f)));
        return new{pack=pk.RootElement.Clone(),revision=payload,
            appliedRevision=b.More.TryGetValue("lorrazo.applied",out var ar)?ar:null};
    }
    /// <summary>
    /// True if either the license email or the signed-in user's email passes HouseEmail.
    /// </summary>
    bool LorrazoHouse(){return HouseEmail(core.License?.Current.Status?.Email)||HouseEmail(core.User?.Email);}
    HubSync? Hub=>core.Hub;
}
