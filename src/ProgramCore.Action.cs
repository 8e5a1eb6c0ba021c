/*
 * Holds the action's entry points and its per-patent and applicant query workflows. Exec reads the
 * input parameter and chooses one of four paths: a self-check, one of two browser probes, a
 * headless automatic run, or the management panel. The panel path keeps one window per action and
 * data directory in a registry stored in AppDomain data, so repeated calls bring the existing
 * window forward. QueryOfficialAsync runs the basic, search and fee stages in order, skipping
 * stages the ledger or the request context marks as done, and it turns failures into result
 * objects rather than exceptions. ExtractApplicantAsync holds the query lock file for its whole
 * run and passes each parsed applicant page to a callback.
 */
using System;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Net;using System.Text.RegularExpressions;
using System.Threading;using System.Threading.Tasks;using System.Windows;
using System.Windows.Threading;
namespace PatentRuntime{public static partial class ProgramCore{
public static partial class ActionEntry{
/// <summary>
/// Pages are fetched from first to last inclusive, and each parsed page goes to received before the
/// next request. The loop stops early once the site reports no further pages. Pages already passed
/// to received stay with the caller even if a later page throws.
/// </summary>
internal static async Task ExtractApplicantAsync(IStepContext context,PatentStore store,OfficialLoginRecovery recovery,string name,int first,int last,Action<ApplicantSearchPage> received,CancellationToken cancel){
 if(context==null)throw new InvalidOperationException("当前没有可用的动作浏览器会话。");
 // At most ten pages per batch: first=3, last=12 gives last-first=9 and is accepted, while last=13
 // gives 10 and is rejected.
 if(string.IsNullOrWhiteSpace(name)||name.Length>200||first<1||last<first||last-first>=10)throw new ArgumentException("请输入申请人名称，每批选择连续1至10页。");
 // FileShare.None makes this file an exclusive lock across processes. A second opener gets
 // IOException, which is reported as "query already running". The using block below keeps the lock
 // until every page has been handled.
 FileStream workerLock;try{workerLock=new FileStream(Path.Combine(store.DataDirectory,"official-query-worker.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
 catch(IOException){throw new InvalidOperationException("官网查询任务正在运行，请暂停并等待当前请求结束后再提取。");}
 using(workerLock){
  // Settings are validated before any request, so a bad stored configuration fails here without
  // contacting the site.
  OfficialQueryStateStore states=new OfficialQueryStateStore(store.DataDirectory);OfficialQuerySettings options=states.Load().Settings.Copy();options.Validate();
  // Each extraction gets a fresh job id and an empty patent key. The last argument lets the
  // scheduler poll the caller's cancellation token.
  OfficialRequestContext scope=new OfficialRequestContext(Guid.NewGuid().ToString("N"),"",false,new OfficialHttpScheduler(store.DataDirectory,null),new OfficialQueryDiagnostics(store.DataDirectory),null,()=>cancel.IsCancellationRequested);
  new OfficialAccountRouter(states).Bind(scope,options,options.DefaultAccountId,false);
  // total and signatures carry state across pages so that changes in the result set and repeated
  // pages can be detected.
  scope.LoginRecovery=recovery;scope.ApplicantSearchName=name;options.RequestContext=scope;int? total=null;HashSet<string> signatures=new HashSet<string>(StringComparer.Ordinal);
  try{
   // The search stage is sent with an empty application number. The page number stored on the
   // scope just before the call is what varies between requests.
   for(int page=first;page<=last;page++){cancel.ThrowIfCancellationRequested();scope.ApplicantSearchPage=page;var attempt=await QueryBrowserAsync(context,"","search",options.RequestTimeoutSeconds,options,cancel).ConfigureAwait(false);var e=attempt.Event;
    // The wait is clamped to 60–86400 seconds. A Retry-After of 30 becomes 60, a 429 without
    // Retry-After uses 60, and 100000 becomes 86400.
    if(e.HttpStatus==429||e.ServiceCode==429||(e.RetryAfterSeconds??0)>0){int seconds=Math.Max(60,Math.Min(86400,e.RetryAfterSeconds??60));
     // The shared rate-limit deadline is only extended, never shortened. Parsing of the same
     // response still goes ahead afterwards.
     states.Update(delegate(OfficialQueryState s){DateTime until=DateTime.UtcNow.AddSeconds(seconds);if(!s.RateLimitUntilUtc.HasValue||s.RateLimitUntilUtc.Value<until){s.RateLimitUntilUtc=until;s.RateLimitReason="applicant_search_rate_limit";}},false,false);
    }
    // A parse failure is recorded as failed before it is rethrown, so the diagnostics keep the
    // event even though the loop ends.
    ApplicantSearchPage pageResult;try{pageResult=ApplicantSearchPage.Parse(attempt.Raw,page);}catch{scope.Record(e,"failed","preserved");throw;}scope.Record(e,"ok","preserved");
    // The first page fixes total. If a later page reports a different total, the run stops,
    // because page boundaries may have shifted between requests.
    cancel.ThrowIfCancellationRequested();if(total.HasValue&&total.Value!=pageResult.Total)throw new InvalidDataException("查询期间官网总数发生变化，请重新选择页段核对；已取得的号码保留。");total=pageResult.Total;
    // Pages are compared by their joined number lists. Empty pages are left out of the check, so
    // several empty pages never count as duplicates.
    if(pageResult.Numbers.Count>0&&!signatures.Add(String.Join("|",pageResult.Numbers)))throw new InvalidDataException("官网返回了重复页面，请稍后重试本页。");
    // With Pages=4 and a batch of 3–8, the loop breaks after page 4.
    received(pageResult);if(page>=pageResult.Pages)break;
   }
  }catch(OfficialLoginStoppedException ex){throw new InvalidOperationException("官网连接或登录未完成（"+ex.State+"）。请检查默认查询账号后继续，已提取号码保留。");}finally{scope.ReleaseLoginTurn();}
 }
}
 /// <summary>
 /// The host variable is converted to a string, so a missing value becomes empty and opens the
 /// panel. The three check modes are compared after trimming and without regard to case.
 /// </summary>
 public static Task<string> Exec(IStepContext context){
  string mode=Convert.ToString(context.GetVarValue("quicker_in_param"))??string.Empty;
  // The self-check returns before any storage or browser work.
  if(string.Equals(mode.Trim(),"--selfcheck",StringComparison.OrdinalIgnoreCase))return Task.FromResult("已完成脚本入口检查");
  if(string.Equals(mode.Trim(),"--authcheck",StringComparison.OrdinalIgnoreCase)){
   // Runs the named sub-program with the default account's browser kind and returns its "probe"
   // value, or a fixed fallback code when no value comes back.
   var result=context.RunSp("探测官网会话",DiagnosticBrowserInputs(ResolveDataDirectory(context)));
   return Task.FromResult(result!=null&&result.TryGetValue("probe",out object status)&&status!=null?Convert.ToString(status):"browser_probe_no_result");
  }
  if(string.Equals(mode.Trim(),"--feecheck",StringComparison.OrdinalIgnoreCase)){
   var result=context.RunSp("探测官网费用会话",DiagnosticBrowserInputs(ResolveDataDirectory(context)));
   return Task.FromResult(result!=null&&result.TryGetValue("probe",out object status)&&status!=null?Convert.ToString(status):"fee_probe_no_result");
  }
  // The store is only created for the automatic and panel paths, after the diagnostic modes have
  // returned.
  var store=new PatentStore(ResolveDataDirectory(context));
  // Manual and host-auto starts are different modes.  A scheduled host start is mapped only when supplied by
  // the Quicker host; explicit manual calls can run the same headless workflow without showing a window.
  if(string.Equals(Convert.ToString(context.GetVarValue("hostTrigger")),"AutoRun",StringComparison.OrdinalIgnoreCase)||
   new[]{"--scan","--smart-auto","--smart-startup","--smart-interval"}.Contains(mode.Trim())){
   // A host auto-run trigger, or one of the listed flags, runs headless. The flag list is matched
   // after trimming but with case-sensitive comparison.
   return RunAutomaticAsync(store,context,mode.Trim(),Dispatcher.CurrentDispatcher);
  }
  // The returned task completes only when the panel window has closed.
  return OpenWindowAsync(store,context,Dispatcher.CurrentDispatcher);}
 /// <summary>
 /// A null default account id falls back to "legacy". If no profile matches that id, an error is
 /// thrown instead of probing with an unknown browser.
 /// </summary>
 internal static Dictionary<string,object> DiagnosticBrowserInputs(string directory){
  OfficialQueryState state=new OfficialQueryStateStore(directory).Load();OfficialAccountProfile account=OfficialAccountProfile.List(state).FirstOrDefault(p=>p.Id==(state.Settings.DefaultAccountId??"legacy"));
  if(account==null)throw new InvalidDataException("默认账号不存在，请在官网账号设置中重新选择。");return new Dictionary<string,object>{{"browserKind",account.BrowserKind}};
 }
 private static async Task<string> OpenWindowAsync(PatentStore store,IStepContext context,Dispatcher dispatcher){
  // A resident Quicker process can be asked to run this preset several times. Opening one window
  // per request makes the input become recoverable only after every window is restored or closed.
  string key="PatentFeeMonitor.Panel.v1|"+context.ActionId+"|"+Path.GetFullPath(store.DataDirectory).ToUpperInvariant();
  // The interned string is one lock object shared by every caller in the AppDomain. The key
  // includes the action id and the upper-cased full data path, so different data directories get
  // separate panels.
  object gate=String.Intern("PatentFeeMonitor.Panel.Registry");TaskCompletionSource<Window> ready;bool owner=false;
  // The first caller stores a pending TaskCompletionSource and becomes owner. Later callers find
  // it and wait for the window instead of creating one.
  lock(gate){ready=AppDomain.CurrentDomain.GetData(key) as TaskCompletionSource<Window>;if(ready==null){ready=new TaskCompletionSource<Window>();
   AppDomain.CurrentDomain.SetData(key,ready);owner=true;}}
  // A null window means the owner failed to create one. Activation runs on the window's own
  // dispatcher, and the caller gets an empty string or a message telling the user to use the
  // taskbar.
  if(!owner){var existing=await ready.Task.ConfigureAwait(false);if(existing==null)throw new InvalidOperationException("主面板打开失败，请重试。");bool activated=false;
   existing.Dispatcher.Invoke(new Action(delegate(){activated=ActivatePanel(existing);}));return activated?string.Empty:"主面板未取得前台，请从任务栏打开。";}
  // The entry is cleared only if it is still this call's TaskCompletionSource, so a newer
  // registration is never removed by an older window.
  Action release=delegate(){lock(gate){if(AppDomain.CurrentDomain.GetData(key)==ready)AppDomain.CurrentDomain.SetData(key,null);}};
  // The callback runs after Show. It hooks Closed to release the registration and then completes
  // the shared task so waiting callers can activate the window.
  try{return await CreateWindowAsync(store,context,dispatcher,delegate(Window window){window.Closed+=delegate(object sender,EventArgs args){release();};ready.TrySetResult(window);}).ConfigureAwait(false);}
  catch{ready.TrySetResult(null);release();throw;}
 }
 /// <summary>
 /// Returns false when the dispatcher is shutting down, and otherwise reports whether Activate
 /// succeeded.
 /// </summary>
 public static bool ActivatePanel(Window window){
  if(window.Dispatcher.HasShutdownStarted)return false;
  if(!window.IsVisible)window.Show();if(window.WindowState==WindowState.Minimized)window.WindowState=WindowState.Normal;
  // Saved bounds and display topology can change between Quicker calls; never focus a stranded panel.
  Rect desktop=new Rect(SystemParameters.VirtualScreenLeft,SystemParameters.VirtualScreenTop,SystemParameters.VirtualScreenWidth,SystemParameters.VirtualScreenHeight);
  // NaN Left or Top means no explicit position has been set. Size is clamped to at least 1 so a
  // window that has not been measured still forms a rectangle. A window outside the virtual
  // desktop is moved 20 pixels inside the work area.
  if(!double.IsNaN(window.Left)&&!double.IsNaN(window.Top)&&!desktop.IntersectsWith(new Rect(window.Left,window.Top,Math.Max(1,window.ActualWidth),Math.Max(1,window.ActualHeight)))){
   Rect work=SystemParameters.WorkArea;window.Left=work.Left+20;window.Top=work.Top+20;
  }
  // Native confirmations are owned windows. If a later click restored only the disabled main window,
  // the user could not answer the confirmation that the workflow is waiting for.
  Window focus=window;if(!window.IsEnabled)foreach(Window child in window.OwnedWindows)if(child.IsVisible)focus=child;
  if(focus.WindowState==WindowState.Minimized)focus.WindowState=WindowState.Normal;bool activated=focus.Activate();
  if(activated)focus.Focus();return activated;
 }
 /// <summary>
 /// The ledger is loaded on a worker thread. A load failure is passed to the window as a message
 /// rather than stopping the panel from opening.
 /// </summary>
 private static async Task<string> CreateWindowAsync(PatentStore store,IStepContext context,Dispatcher dispatcher,Action<Window> opened){
  PatentLedger initialLedger=null;string loadError=null;
  try{initialLedger=await Task.Run(()=>store.Load()).ConfigureAwait(false);}catch(Exception ex){loadError=ex.Message;}
  Task<string> lifetime=null;
  // Invoke runs synchronously on the dispatcher, so lifetime is assigned before the await below
  // reads it.
  dispatcher.Invoke(new Action(delegate(){PatentWindow window=null;
   Func<string,string,string,OfficialQuerySettings,CancellationToken,Task<CnipaFeeQueryResult>> queryWithAuth=(applicationNumber,bearer,userType,settings,cancellationToken)=>QueryOfficialAsync(context,applicationNumber,bearer,userType,cancellationToken,settings,store);
   // The closure checks window for null because window is assigned only after this lambda is
   // created. Only this path notifies the window of ledger changes; queryWithAuth passes no
   // callback.
   Func<string,OfficialQuerySettings,CancellationToken,Task<CnipaFeeQueryResult>> query=(applicationNumber,settings,cancellationToken)=>QueryOfficialAsync(context,applicationNumber,string.Empty,string.Empty,cancellationToken,settings,store,delegate(){if(window!=null)window.NotifyLedgerChanged();});
   // The close task completes only after running queries go idle and the close-time backup has
   // run, and any error from that wait is carried in the task.
   window=new PatentWindow(store,context,queryWithAuth,query,initialLedger,loadError);TaskCompletionSource<string> closed=new TaskCompletionSource<string>();window.Closed+=async delegate(object sender,EventArgs args){
    // Quicker script actions must return a string; the awaited result also preserves
    // exceptions if the shutdown path itself fails instead of hiding them behind a completed Task.
    try{await window.FinishBackgroundWorkAsync().ConfigureAwait(false);closed.TrySetResult(string.Empty);}
    catch(Exception ex){closed.TrySetException(ex);}
    };window.Show();opened(window);lifetime=closed.Task;}));
  return await lifetime.ConfigureAwait(false);}
 /// <summary>
 /// Each call runs up to three stages: basic, search and fee. Stages already in
 /// scope.CompletedStages are skipped, which lets a retried patent resume where it stopped. Most
 /// failures come back as a result object with a failure kind.
 /// </summary>
 private static async Task<CnipaFeeQueryResult> QueryOfficialAsync(IStepContext context,string applicationNumber,string bearer,string userType,CancellationToken cancellationToken,OfficialQuerySettings settings=null,PatentStore store=null,Action changed=null){
  CnipaClient client=new CnipaClient();OfficialQuerySettings options=settings??new OfficialQuerySettings();
  // The timeout is clamped to 5–120 seconds, so 3 becomes 5 and 300 becomes 120.
  int timeoutSeconds=Math.Max(5,Math.Min(120,options.RequestTimeoutSeconds));string normalized=CnipaClient.NormalizeApplicationNumber(applicationNumber);OfficialRequestContext scope=options.RequestContext;
  string workflowPhase="normalize";
  // Browser and direct request construction receives only a normalized number.
  if(normalized==null||!Regex.IsMatch(normalized,"^\\d{12}[\\dX]$"))return client.ParseBrowserEnvelope(applicationNumber,"[{\"state\":\"invalid_application_number\"}]",cancellationToken);
  try{
   // This throw is inside the try, so the general catch turns it into a browser-unavailable
   // result.
   if(scope==null)throw new InvalidOperationException("缺少HTTP请求调度上下文。");
   // Manual troubleshooting may still pass explicit auth input through the same scheduler/state machine.
   if(!String.IsNullOrWhiteSpace(bearer)||!String.IsNullOrWhiteSpace(userType)){
    // Manual auth input cannot be used with parallel accounts; the call returns a configuration
    // failure without sending a request.
    if(options.ParallelAccounts)return new CnipaFeeQueryResult{ApplicationNumber=normalized,LoginRecoveryState="account_configuration_invalid",FailureKind=CnipaQueryFailureKind.MissingAuthentication,Message="多账号并行需要各账号自己的浏览器会话，请清空手动认证输入。"};
    workflowPhase="manual_request";DateTime started=DateTime.UtcNow;long? interval=null;Stopwatch watch=new Stopwatch();
    // The request gap is the configured one, as on the browser path.
    scope.RequestGapSeconds=options.EffectiveRequestGapSeconds;
    // The callback runs just before sending. It measures the scheduling interval only after a
    // hard-failure delay, and it starts the stopwatch. If the callback never runs, the event
    // reports RequestSent as false.
    var manual=await client.QueryAsync(normalized,bearer,userType,null,cancellationToken,timeoutSeconds,()=>{if(scope.AfterHardFailureDelayAndBeforeRequest)interval=LimitedSchedulingDuration(scope.AccountId);watch.Start();}).ConfigureAwait(false);
    manual.RequestEvents=new List<OfficialQueryDiagnosticEvent>{new OfficialQueryDiagnosticEvent{EventName="response_received",TransportChannel="manual",TimeUtc=started,JobId=scope.JobId,PatentKey=scope.Key,RequestId=Guid.NewGuid().ToString("N"),Stage="fee",Path=OfficialRequestContext.PathFor("fee"),HttpStatus=manual.HttpStatusCode??0,ServiceCode=manual.ServiceCode,RetryAfterSeconds=manual.RetryAfterSeconds,RequestSent=watch.IsRunning,DurationMilliseconds=watch.IsRunning?(long?)watch.ElapsedMilliseconds:null,IntervalMilliseconds=interval,AuthenticationPresent=!string.IsNullOrEmpty(bearer),Outcome=manual.Success?"success":"failure",FailureKind=OfficialRequestContext.Failure(manual.HttpStatusCode??0,manual.ServiceCode,"")}};
    return manual;
   }
   // Applicant/title extraction uses the ledger snapshot only to choose which official fields are missing.
   workflowPhase="ledger_read";PatentLedger ledger=store==null?null:store.Load();PatentRecord patent=ledger==null?null:ledger.Patents.FirstOrDefault(p=>PatentStore.NormalizeApplicationNumber(p.ApplicationNumber)==normalized);
   // The basic stage needs an existing record. It also runs when forced, when the last basic
   // status was "failed", or when the policy asks for it.
   bool needsBasic=!options.FeesOnly&&patent!=null&&!scope.CompletedStages.Contains("basic")&&(scope.ForceMetadata||patent.BasicInfoStatus=="failed"||OfficialQueryPolicy.NeedsBasic(patent,options));
   // A patent with no ledger record always has its fee queried. Otherwise the query runs only when
   // forced or when the policy finds the fee data due.
   bool needFee=!scope.CompletedStages.Contains("fee")&&(patent==null||scope.Force||OfficialQueryPolicy.NeedsFee(patent,DateTime.Today,ledger.Settings,options));
   bool applied=false,partial=false,hasTitle=patent!=null&&!String.IsNullOrWhiteSpace(patent.Title),needsGrant=!options.FeesOnly&&OfficialQueryPolicy.NeedsGrantDate(patent,options);
   // The decision code is chosen in this order: fee-only mode, query required, stage already
   // completed, missing record, fresh cache.
   scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="policy_decision",Stage="basic",Outcome="info",DecisionCode=options.FeesOnly?"fee_only_mode":needsBasic?"query_required":scope.CompletedStages.Contains("basic")?"completed_stage":patent==null?"record_missing":"fresh_basic",BasicVerifiedAtUtc=patent==null?null:patent.BasicInfoVerifiedAtUtc,CacheUsed=!needsBasic&&!options.FeesOnly});
   if(needsBasic){workflowPhase="basic_request";var attempt=await QueryBrowserAsync(context,normalized,"basic",timeoutSeconds,options,cancellationToken).ConfigureAwait(false);workflowPhase="basic_parse";
    // Parse separately so an unsupported page cannot erase a usable fee result, and vice versa.
    var basic=CnipaBasicInfo.Parse(normalized,attempt.Raw,false,options.TraceApplicantChanges);workflowPhase="basic_write";
    // The result is written first and the event is recorded afterwards. If the write throws, the
    // event is recorded with a failed save before the exception propagates.
    try{CnipaBasicInfo.Apply(store,basic,true);scope.Record(attempt.Event,basic.Success?"ok":"failed",basic.Success?"saved":"preserved");}
    catch{scope.Record(attempt.Event,basic.Success?"ok":"failed","failed");throw;}
    // Finding a title or grant date here can make the search stage below unnecessary.
    if(basic.Success)scope.SavedStage("basic");applied=basic.Success;partial=!basic.Success;hasTitle|=basic.Fields.ContainsKey("Title");if(basic.Fields.ContainsKey("GrantDate")||basic.GrantDateChecked)needsGrant=false;
    if(changed!=null)changed();
    // A transport/auth/login failure in either official view must short-circuit the batch worker before any search
    // or fee request. This avoids hammering CNIPA after a bad session and preserves the accurate limit state.
    var transport=client.ParseBrowserEnvelope(normalized,attempt.Raw,cancellationToken);transport.RequestEvents=new List<OfficialQueryDiagnosticEvent>{attempt.Event};if(scope.UnknownTransport||HardFailure(transport)){transport.AmbiguousRequest=scope.UnknownTransport;return transport;}
   }else if(!options.FeesOnly)scope.Cache("basic");
   // Search is a separate official detail view. Its title and grant confirmation are populated independently
   // of ownership/ranked applicants, and a grant date is recognised without contacting the fee-query endpoint.
   scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="policy_decision",Stage="search",Outcome="info",DecisionCode=options.FeesOnly?"fee_only_mode":scope.CompletedStages.Contains("search")?"completed_stage":(hasTitle&&!needsGrant)?"title_present":"query_required",CacheUsed=!options.FeesOnly&&((hasTitle&&!needsGrant)||scope.CompletedStages.Contains("search"))});
   // Search runs only when the title is still missing or the grant date is still needed, outside
   // fee-only mode, and when this scope has not completed search.
   if(!options.FeesOnly&&((!hasTitle)||needsGrant)&&!scope.CompletedStages.Contains("search")){workflowPhase="search_request";var attempt=await QueryBrowserAsync(context,normalized,"search",timeoutSeconds,options,cancellationToken).ConfigureAwait(false);workflowPhase="search_parse";var basic=CnipaBasicInfo.Parse(normalized,attempt.Raw,true,true);workflowPhase="search_write";
    // Do not use the previous ledger snapshot while saving either successful or failed data.
    try{CnipaBasicInfo.Apply(store,basic,false);scope.Record(attempt.Event,basic.Success?"ok":"failed",basic.Success?"saved":"preserved");}
    catch{scope.Record(attempt.Event,basic.Success?"ok":"failed","failed");throw;}
    // On a failed search whose error IsTransientBasicInfoFailure accepts, a record still marked
    // "ok" is set back to "pending". This happens in a fresh store transaction, not on the earlier
    // snapshot.
    if(basic.Success)scope.SavedStage("search");applied|=basic.Success;partial|=!basic.Success;if(!basic.Success)store.Update(delegate(PatentLedger ledgerTransaction){var record=ledgerTransaction.Patents.FirstOrDefault(p=>PatentStore.NormalizeApplicationNumber(p.ApplicationNumber)==normalized);if(record!=null&&String.Equals(record.BasicInfoStatus,"ok",StringComparison.Ordinal)&&IsTransientBasicInfoFailure(basic.Error))record.BasicInfoStatus="pending";});if(changed!=null)changed();
    // The same early return as after the basic stage: a hard or uncertain transport failure stops
    // the call before the fee request.
    var transport=client.ParseBrowserEnvelope(normalized,attempt.Raw,cancellationToken);transport.RequestEvents=new List<OfficialQueryDiagnosticEvent>{attempt.Event};if(scope.UnknownTransport||HardFailure(transport)){transport.AmbiguousRequest=scope.UnknownTransport;return transport;}
   }else if(!options.FeesOnly)scope.Cache("search");
   // Records whether either metadata stage failed during this call.
   scope.AnyBasicFailure=partial;
   scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="policy_decision",Stage="fee",Outcome="info",DecisionCode=needFee?"query_required":scope.CompletedStages.Contains("fee")?"completed_stage":"fresh_fee",LastVerifiedAtUtc=patent==null?null:patent.LastVerifiedAtUtc,CacheUsed=!needFee});
   // When no fee query is needed, a cache-only success is returned. Otherwise the fee response is
   // parsed, and the ledger is reloaded to flag terminated or pre-grant status only while basic
   // info is fresh. For example, with BasicInfoRefreshDays=30, a check 10 days ago confirms the
   // status and one 40 days ago does not.
   if(!needFee){scope.Cache("fee");return new CnipaFeeQueryResult{Success=true,CacheOnly=true,DataApplied=applied,PartialInformation=partial,ApplicationNumber=normalized,QueriedAtUtc=DateTime.UtcNow};}workflowPhase="fee_request";var feeAttempt=await QueryBrowserAsync(context,normalized,"fee",timeoutSeconds,options,cancellationToken).ConfigureAwait(false);workflowPhase="fee_parse";var result=client.ParseBrowserEnvelope(normalized,feeAttempt.Raw,cancellationToken);if(store!=null){var saved=store.Load().Patents.FirstOrDefault(p=>PatentStore.NormalizeApplicationNumber(p.ApplicationNumber)==normalized);result.ConfirmedTerminated=saved!=null&&PatentBilling.IsTerminated(saved)&&saved.BasicInfoVerifiedAtUtc.Value.AddDays(options.BasicInfoRefreshDays)>DateTime.UtcNow;result.ConfirmedPreGrant=saved!=null&&PatentBilling.PreGrantStatus(saved).Length>0&&saved.BasicInfoVerifiedAtUtc.Value.AddDays(options.BasicInfoRefreshDays)>DateTime.UtcNow;}result.AmbiguousRequest=scope.UnknownTransport;result.RequestEvents=new List<OfficialQueryDiagnosticEvent>{feeAttempt.Event};result.PartialInformation=partial;return result;
  }catch(OfficialLoginStoppedException ex){return new CnipaFeeQueryResult{ApplicationNumber=normalized,FailureKind=scope!=null&&scope.AuthTrigger.Length>0?CnipaQueryFailureKind.AuthorizationRejected:CnipaQueryFailureKind.LoginRecoveryRequired,LoginRecoveryState=ex.State,AmbiguousRequest=scope!=null&&scope.UnknownTransport,BrowserState=scope==null?string.Empty:scope.AuthTrigger,Message=OfficialLoginStates.Label(ex.State)};
  }catch(OfficialPauseBeforeRequestException){return new CnipaFeeQueryResult{ApplicationNumber=normalized,DeferredForPause=scope==null||!scope.UnknownTransport,AmbiguousRequest=scope!=null&&scope.UnknownTransport};
  }catch(OfficialSchedulerWriteException failure){if(scope!=null)scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="exception",Stage="request",WorkflowPhase=workflowPhase,ExceptionType=failure.GetType().Name,Outcome="failure",FailureKind="scheduler_write_failed"});return new CnipaFeeQueryResult{ApplicationNumber=normalized,FailureKind=CnipaQueryFailureKind.LocalStateError,AmbiguousRequest=scope!=null&&scope.UnknownTransport};
  }catch(OperationCanceledException){return client.ParseBrowserEnvelope(applicationNumber,null,new CancellationToken(true));
  }catch(Exception failure){if(scope!=null)scope.Diagnostic(new OfficialQueryDiagnosticEvent{EventName="exception",Stage="request",WorkflowPhase=workflowPhase,ExceptionType=failure.GetBaseException().GetType().Name,Outcome="failure",TransportUncertain=scope.UnknownTransport});var result=client.ParseBrowserEnvelope(applicationNumber,"[{\"state\":\"browser_unavailable\"}]",cancellationToken);result.AmbiguousRequest=scope!=null&&scope.UnknownTransport;return result;}
 }
 /// <summary>
 /// The interval between this account's last two manual request starts, held to 0 to 24 hours;
 /// null before a second start.
 /// </summary>
 private static long? LimitedSchedulingDuration(string accountId){long? value=OfficialHttpScheduler.Interval(accountId);return value.HasValue?Math.Max(0L,Math.Min(value.Value,24L*60*60*1000)):(long?)null;}
 /// <summary>
 /// A search that failed without any readable reply (a transport, HTTP or service failure leaves
 /// the error empty) may succeed later; a reply the parser rejected will not.
 /// </summary>
 internal static bool IsTransientBasicInfoFailure(string error){return string.IsNullOrEmpty(error);}
}
}}
