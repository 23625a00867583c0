/*
 * Exercises the licensing stack end to end and returns a process exit code of 1 if any check
 * fails, else 0. Keys are made from a fresh random seed, then the checks run the key parser, the
 * trial and grace day counting, the redundant trust stores, the state changes in LicenseManager,
 * signed ID batches and link resolution against a scripted HTTP handler. Every check goes through
 * Report, which prints a verdict and counts failures in a shared static. Several managers read
 * captured local clocks and pull ages, so the tests move those locals between calls to step time
 * forward.
 */
using System.Net; using System.Net.Http; using System.Security.Cryptography; using System.Text;
using App; using Licensing; using Resources;
namespace SceneHost;

internal static class LicenseSelfTest
{
	/// <summary>
	/// Failure count shared by every Report call, including those made by SelfTestRunner.RunAll;
	/// RunSelfTest reads it at the end to pick the exit code.
	/// </summary>
	private static int _fail;
	private static void Report(string name,bool ok){Console.WriteLine((ok?Strings.kq():Strings.kQ())+Strings.j()+name);if(!ok)_fail++;}
	private const string GoldenPub="KwJWXLK8abIqjN75oSA+RmYl7VftajsP7pZjsXBErNQ=";
	private const string Golden="VCB-AEAAAA-ABAE5C-FRWKQR-GYOFT3-E744N4-4PJM3B-LEQAQM-OBXW35-OQ465E-C33IGE-VNXMLF-WGJTQL-MUGJUC-RVWTWT-6NGWIN-KCI73X-UU3XS5-NAQRQ4-BCOZBI";
	public static int RunSelfTest()
	{
		byte[] seed=RandomNumberGenerator.GetBytes(32);
		// k is the public key of an unrelated seed, used as a wrong key that must fail the
		// signature check.
		byte[] pub=LicenseKey.DerivePublicKey(seed); byte[] k=LicenseKey.DerivePublicKey(RandomNumberGenerator.GetBytes(32));
		// The arguments are the ID, seed, edition and issued day, as the next checks confirm by
		// reading back Id, Edition and IssuedDay.
		string good=LicenseKey.CreateKey(2147483649u,seed,1,314);
		var part=good.Split('-');
		// The first group must equal the prefix string and every inner group must be six
		// characters long; the final group is left out of the length check.
		Report(Strings.Nj(),part[0]==Strings.FT()&&part.Length>2&&part[1..^1].All(g=>g.Length==6));
		var parsed=LicenseKey.Validate(good,pub).Item1;
		Report(Strings.NK(),parsed!=null&&parsed.Id==2147483649u&&parsed.Edition==1&&parsed.IssuedDay==314);
		// Lowercasing, replacing the separator and wrapping the key in extra text must still
		// parse, so Validate must normalise its input before decoding.
		Report(Strings.Nk(),LicenseKey.Validate(string.Concat(Strings.j(),good.ToLowerInvariant().Replace(Strings.gL(),Strings.j()),Strings.p()),pub).Item1!=null);
		var lic=LicenseKey.Validate(Strings.Nl(),Convert.FromBase64String(Strings.NM())).Item1;
		Report(Strings.NL(),lic!=null&&lic.Id==1u&&lic.IssuedDay==314);
		// Validating against the wrong key must report Signature, not a format failure.
		Report(Strings.Nm(),Issue(good,k)==KeyFailure.Signature);
		// When given several public keys, Validate accepts the key if any one of them verifies it.
		Report(Strings.NN(),LicenseKey.Validate(good,[k,pub]).Item1!=null);
		// Swaps the third-from-last character between 'A' and 'B', so the key stays well formed
		// but its content changes.
		string tampered=good[..^3]+(good[^3]=='A'?'B':'A')+good[^2..];
		Report(Strings.Nn(),Issue(tampered,null)==KeyFailure.Signature);
		// The key is upper-cased, its separators are removed and the first three characters are
		// dropped, then one bit of byte 4 of the decoded payload is flipped; the re-encoded key
		// must fail on its signature.
		var raw=LicenseKey.DecodeBase32(good.ToUpperInvariant().Replace(Strings.gL(),Strings.g())[3..]); raw[4]^=1;
		Report(Strings.NO(),Issue(Strings.mF()+LicenseKey.EncodeBase32(raw),null)==KeyFailure.Signature);
		// Edition 0 is rejected as an Edition failure even though the signature is valid.
		Report(Strings.No(),Issue(LicenseKey.CreateKey(1u,seed,0,0),null)==KeyFailure.Edition);
		Report(Strings.NP(),LicenseKey.Validate(LicenseKey.CreateKey(1u,seed,2,0),pub).Item1?.IsPro==true&&LicenseKey.Validate(LicenseKey.CreateKey(1u,seed,3,0),pub).Item1?.IsPro==true);
		// Twenty characters is too short to be a whole key (Incomplete); the other two inputs are
		// not recognised as keys at all.
		Report(Strings.Np(),Issue(good[..20],null)==KeyFailure.Incomplete&&Issue(Strings.NQ(),null)==KeyFailure.NotAKey&&Issue(Strings.g(),null)==KeyFailure.NotAKey);
		// 71 is not a multiple of five bytes, so the round trip also covers a partial final Base32
		// group.
		var noise=new byte[71]; Random.Shared.NextBytes(noise);
		Report(Strings.Nq(),LicenseKey.DecodeBase32(LicenseKey.EncodeBase32(noise)).SequenceEqual(noise));
		Report(Strings.NR(),Convert.FromBase64String(Strings.MC()).Length==32);
		Report(Strings.Nr(),AppConfig.LoadKeyBlobs().Count==1);
		// trial / grace semantics
		var t0=new DateTime(2026,11,1,12,0,0,DateTimeKind.Utc); var rec=new TimeWindow(t0,t0);
		// The checks expect the count to be whole days elapsed plus one, so 0.99 days gives 1 and
		// exactly 1 day gives 2.
		Report(Strings.NS(),Days(0d)==1&&Days(.99)==1&&Days(1d)==2); Report(Strings.Ns(),Days(14.99)==15&&Days(15d)==16);
		// The expected bands are 1 to 15 for Trial, 16 to 20 for Grace and 21 onward for Locked.
		Report(Strings.NT(),LicenseState.FromDaysLeft(1).Kind==LicenseState2.Trial&&LicenseState.FromDaysLeft(15).Kind==LicenseState2.Trial&&LicenseState.FromDaysLeft(16).Kind==LicenseState2.Grace&&LicenseState.FromDaysLeft(20).Kind==LicenseState2.Grace&&LicenseState.FromDaysLeft(21).Kind==LicenseState2.Locked);
		// The window is first extended to day 10, giving 11. A later call with an earlier time
		// (day 3) must not shrink it, so the count stays 11.
		var later=TimeWindowMath.ExtendWindow(rec,t0.AddDays(10)).Item2; Report(Strings.Nt(),TimeWindowMath.ExtendWindow(later,t0.AddDays(3)).Item1==11);
		Report(Strings.NU(),TimeWindowMath.Union(new TimeWindow(t0,t0.AddDays(2)),new TimeWindow(t0.AddDays(1),t0.AddDays(1)))==new TimeWindow(t0,t0.AddDays(2))&&TimeWindowMath.Union(null,null)==null);
		MemoryStore a=new MemoryStore(),b2=new MemoryStore(); var red=new TrustStateManager(new IByteStore[]{a,b2});
		// One RecordUse must write the window to both stores.
		Report(Strings.Nu(),red.RecordUse(t0)==1&&a.Data!=null&&b2.Data!=null);
		// After store a is wiped, the window is rebuilt from b2 (day 10 gives 11) and written back
		// to a.
		a.Data=null; Report(Strings.NV(),red.RecordUse(t0.AddDays(10))==11&&a.Data!=null);
		// independent location survives losing the whole primary one (HKCU on Windows)
		string probe=Strings.Nv()+Environment.ProcessId;
		var loc=StoreLocations.Create(probe);
		// Deleting one of the two primary halves must not lose history: a use on day 2 still
		// counts 3 from the surviving half. Unprotect must return null for bytes it did not
		// produce.
		try{var halves=loc.PrimaryStores();IByteStore h1=halves.Item1,h2=halves.Item2;var pair=new TrustStateManager(new IByteStore[]{h1,h2});pair.RecordUse(t0);string s=Strings.NW();var R=pair.GetMerged(null);Report(s,R!=null&&R.Start==t0&&h2.GetData()!=null&&h1.GetData()!=null);((RegistryStore)h1).Delete();Report(Strings.Nw(),pair.RecordUse(t0.AddDays(2))==3);Report(Strings.NX(),DataProtector.Unprotect(new byte[]{1,2,3,4})==null);}
		finally{try{using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Strings.Nx(),true);key?.DeleteSubKeyTree(Strings.Nv()+Environment.ProcessId,false);}catch{}try{if(Directory.Exists(loc.Folder))Directory.Delete(loc.Folder,true);}catch{}}
		// The manager's lambdas capture clock and since, so changing these locals moves the
		// manager's time and pull age.
		DateTime clock=t0; double?since=2;var issued=new List<string>();
		var bres=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>clock,()=>new[]{pub},issued.Add,null,null,null,null,null);
		bres.SecondsSincePull=()=>since;
		Report(Strings.NY(),bres.State==new LicenseState(LicenseState2.Trial,1,0,MarkState.None));
		clock=t0.AddDays(15.5); bres.Refresh();
		// At day 15.5 Refresh only queues Grace as Pending; the visible state stays Trial.
		Report(Strings.Ny(),bres.State.Kind==LicenseState2.Trial&&bres.Pending?.Kind==LicenseState2.Grace);
		// With a pull age of 11 instead of 2, RefreshIfDue followed by Refresh must promote the
		// pending Grace state.
		since=11; bres.RefreshIfDue(); bres.Refresh();
		Report(Strings.NZ(),bres.State.Kind==LicenseState2.Grace&&bres.Pending==null);
		since=.5; clock=t0.AddDays(21); bres.Refresh();
		Report(Strings.Nz(),bres.State.Kind==LicenseState2.Grace&&bres.Pending?.Kind==LicenseState2.Locked);
		// An invalid key must leave both the current and the pending state unchanged.
		Report(Strings.nA(),bres.Register(tampered)==ActivationResult.Invalid&&bres.State.Kind==LicenseState2.Grace&&bres.Pending?.Kind==LicenseState2.Locked);
		// The tampered key and the prefix string must never reach the callback, while the
		// invalid-key result string must.
		Report(Strings.na(),!issued.Any(g=>g.Contains(tampered,StringComparison.OrdinalIgnoreCase)||g.Contains(Strings.mF()))&&issued.Any(g=>g.Contains(Strings.mg())));
		Report(Strings.nB(),bres.Register(good)==ActivationResult.Activated&&bres.State.Kind==LicenseState2.Licensed&&bres.Pending==null);
		// Once licensed, registering a second valid key is refused as AlreadyLicensed.
		Report(Strings.nb(),bres.Register(LicenseKey.CreateKey(5u,seed,1,0))==ActivationResult.AlreadyLicensed);
		// A stored key that fails validation is ignored at construction, so the manager starts in
		// Trial.
		var perm=new MemoryStore{Data=Encoding.UTF8.GetBytes(tampered)}; var ed=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),perm,new MemoryStore(),()=>t0,()=>new[]{pub},null,null,null,null,null,null);
		Report(Strings.nC(),ed.State.Kind==LicenseState2.Trial);
		var held=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore{Data=Encoding.UTF8.GetBytes(good)},new MemoryStore(),()=>t0,()=>new[]{pub},null,null,null,null,null,null);
		Report(Strings.nc(),held.State.Kind==LicenseState2.Licensed);
		var kx=Convert.FromHexString(Strings.kz());
		var batch=SignedIdBatch.Parse(Strings.nd(),[kx]);
		Report(Strings.nD(),batch!=null&&batch.Issued==1798761600L&&batch.Ids.SequenceEqual(new uint[]{5,305441741,2147483647}));
		Report(Strings.nE(),SignedIdBatch.Parse(Strings.ne(),[kx])?.Ids?.Length==0);
		// Each of the four substitutions alters the signed batch text, and each must make Parse
		// return null.
		Report(Strings.nF(),SignedIdBatch.Parse(Strings.nd().Replace(Strings.nf(),Strings.nG()),[kx])==null && SignedIdBatch.Parse(Strings.nd().Replace(Strings.ng(),Strings.nH()),[kx])==null
			&& SignedIdBatch.Parse(Strings.nd().Replace(Strings.nh(),Strings.nI()),[kx])==null && SignedIdBatch.Parse(Strings.nd().Replace(Strings.Lf(),Strings.LG()),[kx])==null);
		Report(Strings.ni(),SignedIdBatch.Parse(Strings.nJ(),[kx])==null && SignedIdBatch.Parse(Strings.GT(),[kx])==null);
		var proT0=new DateTime(2026,11,14,12,0,0,DateTimeKind.Utc); DateTime pclk=proT0;
		var pro=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>pclk,()=>new[]{pub},null,null,null,null,null,null);
		var key1=LicenseKey.CreateKey(2147483649u,seed,1,0); var dev2=LicenseKey.CreateKey(305441741u,seed,2,0);
		pro.Register(key1); pro.Register(dev2);
		bool wasPro=pro.IsPro;
		// The batch is signed at the current clock time and lists the edition-2 key's ID.
		pro.ApplySignedBatch(SignedIdBatch.Sign(seed,ToUnixSeconds(pclk),[305441741u]));
		pro.Refresh();
		// The listed ID loses pro, and the manager falls back to the edition-1 key it already
		// holds.
		Report(Strings.nj(),wasPro&&pro.State==LicenseState.FromEdition(1));
		// Registering the listed key again is refused as Revoked.
		Report(Strings.nK(),pro.Register(dev2)==ActivationResult.Revoked&&pro.State==LicenseState.FromEdition(1));
		DateTime matchedClock=proT0;
		var revMatched=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>matchedClock,()=>new[]{pub},null,null,null,null,null,null);
		revMatched.Register(LicenseKey.CreateKey(2147483649u,seed,1,0));
		revMatched.Register(LicenseKey.CreateKey(305441741u,seed,2,0));
		matchedClock=proT0.AddDays(15);
		revMatched.Refresh();
		// With no batch at all, after 15 days the edition-2 key lapses back to the edition-1
		// state.
		Report(Strings.nk(),revMatched.State==LicenseState.FromEdition(1));
		DateTime qualifiedClock=proT0;
		var qualified=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>qualifiedClock,()=>new[]{pub},null,null,null,null,null,null);
		qualified.Register(LicenseKey.CreateKey(305441741u,seed,2,0));
		qualifiedClock=proT0.AddDays(15);
		qualified.Refresh();
		bool lapsed=qualified.State==LicenseState.FromEdition(1);
		// A fresh batch that does not list this key's ID must restore pro after the earlier lapse.
		qualified.ApplySignedBatch(SignedIdBatch.Sign(seed,ToUnixSeconds(qualifiedClock),[5u]));
		qualified.RefreshIfDue();
		Report(Strings.nL(),lapsed&&qualified.IsPro);
		DateTime pausedClock=proT0;
		var paused=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>pausedClock,()=>new[]{pub},null,null,null,null,null,null);
		paused.Register(LicenseKey.CreateKey(2147483650u,seed,2,0));
		pausedClock=proT0.AddDays(20);
		paused.Refresh();
		// At day 20, without any batch, the key is still pro but its state carries a mark.
		bool marked=paused.IsPro&&paused.State.Mark==Strings.DO();
		pausedClock=proT0.AddDays(30);
		paused.Refresh();
		// At day 30 the state locks and records Paused as what is needed.
		Report(Strings.nl(),marked&&paused.State.Kind==LicenseState2.Locked&&paused.State.Need==MarkState.Paused);
		DateTime goneClock=proT0;
		var gone=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>goneClock,()=>new[]{pub},null,null,null,null,null,null);
		gone.Register(LicenseKey.CreateKey(305441741u,seed,2,0));
		gone.ApplySignedBatch(SignedIdBatch.Sign(seed,ToUnixSeconds(goneClock),[305441741u]));
		// A batch stamped one hour older than the applied one is refused.
		bool older=gone.ApplySignedBatch(SignedIdBatch.Sign(seed,ToUnixSeconds(goneClock)-3600L,[]));
		// A batch signed with a seed other than the test seed is refused as well.
		bool foreign=gone.ApplySignedBatch(SignedIdBatch.Sign(new byte[32],ToUnixSeconds(goneClock),[]));
		Report(Strings.nM(),!older&&!foreign);
		gone.Refresh();
		// The only key is listed, so the manager drops to Trial rather than to another edition.
		Report(Strings.nm(),!gone.IsLicensed&&gone.State.Kind==LicenseState2.Trial);
		DateTime sresClock=proT0; double? sp=2;
		var resolver=new FixedKeyResolver(LicenseKey.CreateKey(305441741u,seed,2,0));
		// The key comes from the resolver instead of a store, so the manager is pro from
		// construction.
		var sres=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>sresClock,()=>new[]{pub},null,new LicenceKeyProvider(resolver),null,null,null,null);
		sres.SecondsSincePull=()=>sp;
		bool startedPro=sres.IsPro;
		sres.ApplySignedBatch(SignedIdBatch.Sign(seed,ToUnixSeconds(sresClock),[305441741u]));
		sres.Refresh();
		// With a recent pull, the listed ID only queues Trial as Pending and keeps pro active.
		Report(Strings.nN(),startedPro&&sres.IsPro&&sres.Pending?.Kind==LicenseState2.Trial);
		sp=30;
		// A pull age of 30 makes RefreshIfDue apply the queued change.
		sres.RefreshIfDue();
		Report(Strings.nn(),!sres.IsLicensed);
		// Replaces the polling wait with a completed task so that repeated 202 answers do not slow
		// the run.
		LicenceService.PollDelay=_=>Task.CompletedTask;
		Report(Strings.nO(),LicenceService.ExtractTransactionId(Strings.no())==Strings.nP());
		Report(Strings.np(),LicenceService.ExtractTransactionId(Strings.nQ())==null&&LicenceService.ExtractTransactionId(Strings.nq())==null&&LicenceService.ExtractTransactionId(Strings.nR())==null&&LicenceService.ExtractTransactionId(Strings.nr())==null&&LicenceService.ExtractTransactionId(Strings.nS())==null
			&&LicenceService.ExtractTransactionId(Strings.ns())==null&&LicenceService.ExtractTransactionId(Strings.nT()+Strings.nP().ToUpperInvariant())==null);
		Report(Strings.nt(),Search(h=>h.RequestUri.ToString()==Strings.Uc()?CreateResponse(Strings.UD()+good+Strings.CP()):CreateResponse(Strings.GT(),HttpStatusCode.NotFound),out var sc0,out _)==Strings.nU()&&sc0.IsLicensed);
		Report(Strings.nu(),Search(_=>CreateResponse(Strings.UB(),HttpStatusCode.Accepted),out var sc202,out _)==Strings.nV()&&!sc202.IsLicensed
			&&Search(_=>CreateResponse(Strings.GT(),HttpStatusCode.NotFound),out var scNo,out _)==Strings.nv()&&!scNo.IsLicensed);
		Report(Strings.nW(),Search(_=>CreateResponse(Strings.UD()+good+Strings.Ud()+new string('x',5000)+Strings.CP()),out var scLong,out _)==Strings.bl()&&!scLong.IsLicensed);
		// The handler must not follow the redirect: exactly one request is made and the link does
		// not resolve as found.
		Report(Strings.nw(),Search(_=>new HttpResponseMessage(HttpStatusCode.Found){ Headers={ Location=new Uri(Strings.Ub())}},out var sc302,out var s302)!=Strings.nU()&&!sc302.IsLicensed&&s302==1);
		Report(Strings.nX(),Search(_=>CreateResponse(Strings.UD()+tampered+Strings.CP()),out var scBad,out _)==Strings.mg()&&!scBad.IsLicensed);
		string proKey=LicenseKey.CreateKey(7u,seed,2,0);
		// When already licensed with a pro key, resolution returns early without making any
		// request.
		Report(Strings.nx(),Search(_=>CreateResponse(Strings.GT()),out _,out var okCalls,proKey)==Strings.nY()&&okCalls==0);
		// An edition-1 holder who finds a pro key gets it only as pending; ConfirmPendingKey
		// activates it.
		Report(Strings.ny(),Search(_=>CreateResponse(Strings.UD()+proKey+Strings.CP()),out var upgraded,out var proCalls,good)==Strings.nZ()&&!upgraded.IsPro&&upgraded.ConfirmPendingKey()==ActivationResult.Activated&&upgraded.IsPro&&proCalls==1);
		Report(Strings.nz(),LicenceService.ResolveLinkAsync(Strings.nq(),ed,()=>new ResponderHandler(_=>throw new InvalidOperationException(Strings.UC())),null).GetAwaiter().GetResult()==Strings.bl());
		string txn=Strings.OA();
		int seq=0;
		var seqMgr=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>t0,()=>new[]{pub},null,null,null,null,null,null);
		// The handler answers 202 twice and then the key, so exactly three requests are expected.
		string seqResult=LicenceService.ResolveLinkAsync(Strings.nT()+txn,seqMgr,()=>new ResponderHandler(_=>++seq>2?CreateResponse(Strings.UD()+proKey+Strings.CP()):CreateResponse(Strings.GT(),HttpStatusCode.Accepted)),null).GetAwaiter().GetResult();
		Report(Strings.Oa(),seqResult==Strings.nU()&&seqMgr.IsPro&&seq==3);
		int calls202=0;
		var waitMgr=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>t0,()=>new[]{pub},null,null,null,null,null,null);
		string waitResult=LicenceService.ResolveLinkAsync(Strings.nT()+txn,waitMgr,()=>new ResponderHandler(_=>{calls202++;return CreateResponse(Strings.GT(),HttpStatusCode.Accepted);}),null).GetAwaiter().GetResult();
		// A handler that always answers 202 is polled 31 times before resolution gives up.
		Report(Strings.OB(),waitResult==Strings.nV()&&!waitMgr.IsLicensed&&calls202==31);
		Report(Strings.Ob(),LicenceService.BuildPurchaseUrl(Strings.DN(),Strings.OC(),null)==Strings.Oc());
		// The transaction ID must never reach the callback.
		Report(Strings.OD(),!issued.Any(g=>g.Contains(Strings.nP())));
		var handler=LicenceService.CreateHttpHandler() as SocketsHttpHandler;
		Report(Strings.Od(),handler!=null&&!handler.AllowAutoRedirect&&!handler.UseCookies);
		string script=EmbeddedResources.ReadScriptText();
		// Skipped when the embedded script is missing, so a build without it does not fail.
		if(script!=null) Report(Strings.OE(),script.Contains(Strings.Oe())&&script.Contains(Strings.OF())&&script.Contains(Strings.Of())&&script.Contains(Strings.OG()));
		SelfTestRunner.RunAll(Report);
		Console.WriteLine(_fail!=0?$"{Strings.Og()}{_fail}{Strings.OH()}":Strings.Oh());
		return _fail!=0?1:0;

		// Returns only the failure kind; a null keyBytes means the run's own public key.
		KeyFailure? Issue(string key,byte[] keyBytes=null)=>LicenseKey.Validate(key,keyBytes??pub).Item2;
		// Extends the fixed one-instant window from t0 to t0 plus the given days and returns the
		// day count.
		int Days(double days)=>TimeWindowMath.ExtendWindow(rec,t0.AddDays(days)).Item1;
		// Builds a fresh in-memory manager for each search, optionally registers a key, then
		// counts the requests made during resolution.
		string Search(Func<HttpRequestMessage,HttpResponseMessage> answer,out LicenseManager manager,out int calls,string licensedWith=null)
		{
			int n=0;
			var m=new LicenseManager(new TrustStateManager(new IByteStore[]{new MemoryStore(),new MemoryStore()}),new MemoryStore(),new MemoryStore(),()=>t0,()=>new[]{pub},null,null,null,null,null,null);
			if(licensedWith!=null) m.Register(licensedWith);
			// The counter is reset after Register, so calls counts only the requests made by
			// ResolveLinkAsync.
			n=0;
			string result=LicenceService.ResolveLinkAsync(Strings.no(),m,()=>new ResponderHandler(r=>{n++;return answer(r);}),null).GetAwaiter().GetResult();
			manager=m; calls=n;
			return result;
		}
	}
	/// <summary>
	/// The cast truncates, dropping any fraction of a second.
	/// </summary>
	internal static long ToUnixSeconds(DateTime time) => (long)(time-DateTime.UnixEpoch).TotalSeconds;
	internal static HttpResponseMessage CreateResponse(string body,HttpStatusCode status=HttpStatusCode.OK) => new(status){Content=new StringContent(body,Encoding.UTF8,Strings.KA())};
	/// <summary>
	/// Returns the fixed key only for one exact licence and site pair, and null for anything else.
	/// </summary>
	sealed class FixedKeyResolver(string verdict):IStringResolver { public string Resolve(string licence,string site)=> licence==Strings.tS()&&site==Strings.mh()?verdict:null; }
	/// <summary>
	/// Answers synchronously from the supplied function without using any network.
	/// </summary>
	private sealed class ResponderHandler(Func<HttpRequestMessage,HttpResponseMessage> handler):HttpMessageHandler { protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)=> Task.FromResult(handler(request)); }
}
