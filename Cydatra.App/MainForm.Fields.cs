/*
 * Holds the main window's state fields, layout sizes, timeouts and user-facing Russian texts, plus
 * the helpers that send connection cleanup through `_connectionOperations`. Each connect attempt
 * runs under an epoch number. Advancing the epoch makes older attempts stale, and UI callbacks
 * posted through `OnCurrentUi` are tagged with the epoch they belong to. The cleanup helpers share
 * one pattern. If `_connectionOperations.IsExecuting` is true, they run their Core variant inline.
 * Otherwise they queue it as a cleanup operation: worker threads block until it finishes, while
 * the UI thread only attaches a fault logger. Thread-static fields let a worker tag its queued
 * cleanup with the attempt it is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.App.Bypass;
using Cydatra.Core;
using Timer=System.Windows.Forms.Timer;
namespace Cydatra.App{public sealed partial class MainForm:Form,IMessageFilter{[ThreadStatic]static int? _resourceAttempt;
/// <summary>
/// Per-thread flag that `ConnectWorker` clears at start. If it is still false when the worker ends
/// and the epoch has gone stale, the worker aborts the stale attempt.
/// </summary>
[ThreadStatic]static bool _resourceRetired;bool _shutdownStarted,_shutdownComplete;Task _shutdownTask;int? _hwidConnectIntentEpoch;
BoundedTelemetryOutbox _telemetryOutbox;TelemetryOwnerCache _telemetryOwnerCache;int _telemetryBinding;bool _telemetryPolicyLoaded;
bool _hasDesiredTelemetryBinding;bool _desiredTelemetrySuspended;string _desiredTelemetryToken,_desiredTelemetryScope;
/// <summary>
/// Watchdog for a pending chat action: 240000 ms, which is four minutes.
/// </summary>
ChatActionPending _chatActionPending;const int ChatActionWatchdogMs=240000;
const int WindowWidth=640;internal const int DefaultClientWidth=960;internal const int MinClientWidth=630;
internal const int StageMaxWidth=680;internal const int StageMinWidth=400;internal const int StageSide=16;
/// <summary>
/// Derived height: 640 − 46 = 594.
/// </summary>
const int BaseWindowHeight=640;const int BaseSurfaceHeight=BaseWindowHeight-46;const int StageBottomPad=16;const int HeroSwitchTop=4;
/// <summary>
/// The dial sits below the mode switch with a 13 px gap: 4 + 28 + 13 = 45.
/// </summary>
const int HeroSwitchHeight=28;const int HeroDialTop=HeroSwitchTop+HeroSwitchHeight+13;const int HeroStatusHeight=36;const int HeroTextGap=4;
const int TimerHeight=28;const int ErrorTextHeight=44;const int ErrorBlockGap=8;const int RetryButtonWidth=150;
const int RetryButtonHeight=32;const int HintLineHeight=22;const int HeroTextLeft=12;
const int BaseDialSize=176;const int DialRingInset=3;const int PlanStripHeight=68;const int PlanStripGap=8;internal const int ServerButtonHeight=36;
/// <summary>
/// One server-button row plus 8 px spacing: 36 + 8 = 44.
/// </summary>
internal const int ServerButtonBand=ServerButtonHeight+8;internal const int TallestHeroText=54;
const int BaseTextRegion=308;
const int ServiceStripFullHeight=78;
internal const int HeroTextNeed=188;
internal const int BaseAir=44;
internal const int DeepShrinkMax=90;internal const int MainShrinkCeiling=214;
const int BorderThickness=1;readonly TelemetryClient _telemetry;readonly HeartbeatClient _pulse;readonly CoreLogPipeline _coreLog;int _launchSeq;
const int TunAdapterTimeoutMs=60000;
const int TunAdapterFirstTimeoutMs=60000;
/// <summary>
/// Tunnel-session flags that are read from more than one thread are `volatile`, so each read sees
/// the latest write. A read followed by a write is still not atomic.
/// </summary>
string _deviceId;volatile TunSessionState _tunState;volatile bool _tunSuspect;
volatile string _tunSuspectReason;int _tunDetachedTick;volatile bool _tunResumedSinceDetach;int _tunTunnelHealthFails;volatile bool _tunStopping;
volatile bool _tunReusedThisAttempt;int _tunAttachSeq;Timer _tunIdleTimer;
/// <summary>
/// Reason strings passed to `StopTunnel` and related calls. `QueueSessionEndCleanup` uses the
/// shutdown reason.
/// </summary>
const string TunStopReasonShutdown="shutdown";const string TunStopReasonUpdate="update";const string TunStopReasonRepair="repair";
const string TunStopReasonSuspect="suspect";const string TunStopReasonIdle="idle";const string TunStopReasonResume="resume";
const string TunStopReasonBrowserOnly="browser_only";const string TunStopReasonCreateFail="create_fail";
const string TunStopReasonCancelStarting="cancel_starting";const string TunStopReasonCrash="crash";const string TunStopReasonRecreate="recreate";
const string TunStopReasonDetachUnclean="detach_unclean";readonly TrialApi _api;readonly BillingApi _billing;readonly AuthApi _auth;readonly SupportChatApi _chat;readonly QuestApi _quest;readonly ReferralApi _referral;
readonly SubscriptionClient _subscription;readonly AttributionCoordinator _attribution;int _attributionStarted;string _attributionBindQueuedToken;readonly bool _demo;
int _accountEpoch;
bool _accountSignOutInProgress;
bool _accountSignedOut;readonly ContentStore _contentStore;readonly Bypass.BypassListStore _bypassListStore;
readonly Bypass.BypassListApi _bypassListApi;string _bypassStateSignature;string _bypassReapplyVersion;
TitleBar _titleBar;Panel _content;SideNav _sideNav;BellButton _bellButton;AddDeviceForm _addDeviceForm;PhoneForm _phoneForm;
NoticesForm _noticesForm;Timer _contentTimer;Timer _bypassTimer;Card _heroCard;ConnectDial _dial;SegmentedChoice _modeSwitch;bool _suspendModeSwitch;
Label _statusLabel,_timerLabel,_modeLabel;ServiceStrip _serviceStrip;const int ServiceStripGap=12;HeroNotice _extNotice;bool _extNoticeShown;
Label _countersLabel,_errorLabel;
PlanStrip _planStrip;PlanStripModel _planModel;bool _stripShown;FlatButton _retryButton;
LogsForm _logsForm;ChatForm _chatForm;QuestForm _questForm;QuestSnapshot _questSnapshot;bool _questTab;string _questTabTitle;
bool _questFetchBusy;int _questLastFetchTick;bool _questHaveFetchTick;
/// <summary>
/// Quest data refresh runs every 21600000 ms (six hours), and fetches are spaced at least 30000 ms
/// (30 s) apart.
/// </summary>
const int QuestRefreshIntervalMs=21600000;const int QuestMinFetchIntervalMs=30000;
/// <summary>
/// The endpoint probe timer fires every 300000 ms, which is five minutes.
/// </summary>
Timer _questTimer;const int EndpointProbeTickMs=300000;Timer _endpointTimer;bool _endpointProbing;NotifyIcon _trayIcon;
ToolStripMenuItem _trayConnectItem,_trayDisconnectItem;TrayNoticeKind _trayBalloonKind;int? _trayServiceBalloonTick,_trayBalloonTick;
TrayNoticeKind _trialBalloonPending=TrayNoticeKind.None;
int? _supportNoticeBaseline;
int? _supportNoticeId;
string _offerNoticeCampaign;
bool _offerNoticeCampaignLoaded;
DateTime? _offerNoticeShownAt;
bool _offerNoticeShownAtLoaded;int _supportUnread;int? _supportSeenBaseline;bool _supportFlashRequested;int _supportFlashBaseline;int _supportFlashId;
Timer _uiTimer;Timer _refreshTimer;Timer _updateTimer;UpdateManifest _pendingUpdate;string _updateNoticeVersion;string _updateDownloadingVersion;
string _pulseUpdateFlagChecked;string _updateShownReportedFor;volatile bool _updateFirstCheckDone;int _updateStartupRetries;bool _updateUplinkNudgeArmed;int? _updateUplinkNudgeTick;
int _updateCheckBusy;Timer _healthTimer;Timer _reconnectTimer;Timer _networkDebounceTimer;
string _uplinkSignature;bool _uplinkProbeBusy;bool _uplinkBaselineRequested;Timer _noInternetRetryTimer;bool _noInternetWaiting;
int _noInternetAttempt;bool _noInternetProbeBusy;int _noInternetTickDueTick;int? _noInternetFullRetryTick;int? _noInternetNudgeTick;
Action<string> _bypassRolledBack;Microsoft.Win32.PowerModeChangedEventHandler _powerModeHandler;
System.Net.NetworkInformation.NetworkAddressChangedEventHandler _networkChangedHandler;
/// <summary>
/// Health checks run every 30 s while healthy.
/// </summary>
SessionEndingEventHandler _sessionEndingHandler;SessionEndedEventHandler _sessionEndedHandler;const int HealthCheckIntervalMs=30000;
/// <summary>
/// After a failure, health checks retry every 5 s, and each probe times out after 5 s.
/// Network-change events are debounced for 2.5 s.
/// </summary>
const int HealthRetryIntervalMs=5000;const int HealthProbeTimeoutMs=5000;const int NetworkDebounceMs=2500;const int UplinkReconnectFloorMs=60000;
Timer _proxyGuardTimer;
const int ProxyGuardIntervalMs=15000;
int _healthFailures;bool _reconnecting;int _paymentRefreshBusy;string _sessionDialAddress;int _sessionUplinkIndex;
string _sessionUplinkAddress;bool _uplinkWatchBusy;int _reconnectAttempt;SelfHealTrack _selfHeal;int _healthProbeStartedTick;
string _lastConnectVerdict;bool _allNodesFailedStop;bool _resumeCircleFromNextNode;
ConnectionState _state;VlessLink _activeProfile;AccountState _account;DateTime? _outstandingPaymentUtc;DateTime _sessionStartUtc;
bool _exitRequested;string _errorHeadline;string _modeFallbackReason;TunnelDiagnosis _modeFallbackDiagnosis;
string _fallbackNoticeReason;bool _fullTunnelRequested,_browserBypass,_browserFixBusy;string _modeCaveat;
bool _browserWatchBusy;bool _torrentWatchBusy;BrowserExtensionVerdict _browserExt;
bool _browserExtBusy;bool _browserExtFirstDone=false;Timer _browserExtTimer;Timer _browserExtDoneTimer;int _browserExtProbeTick;int _browserExtProbeMs;bool _browserExtProbed;
bool _browserExtHurry;int _browserExtHurryTick;
bool _browserExtWatching;int _browserExtShownTick;bool _browserExtFixedShown;
volatile bool _networkRestoreFailed;
volatile string _lastConnectFailureText;volatile bool _connectByHand;bool _paywallBlocked;
ManualResetEventSlim _networkWake;const int StartupRestoreNoticeMs=1000;private volatile bool _windowShown;private volatile bool _proxyStuckWarned;
volatile bool _sessionEnding;int _sessionEndingTick;
volatile bool _teardownActive;volatile bool _tunnelUp;TunnelDiagnosis _errorFix;bool _crashedDuringConnect;CoreFailKind _crashKind;bool _portBusySelfRetryUsed;
/// <summary>
/// The stage texts below are Russian status lines shown to the user while a connection is being set
/// up.
/// </summary>
bool _portBusyRepickUsed;string _statusHint;const string StageAccountText="Проверяем доступ…";
const string StageProfilesText="Получаем серверы…";
const string StageActivatingText="Активируем подписку…";
const string StageCoreText="Готовим подключение…";
const string StageTunnelText="Включаем защиту…";
const string StageVerifyText="Проверяем соединение…";
const string StageFailoverText="Сервер не отвечает — подключаем другой…";
/// <summary>
/// Terminal error texts for connect failures. The fresh-key variant asks the user to wait a couple
/// of minutes before retrying.
/// </summary>
const string AllNodesFailedText="Не удалось подключиться ни к одному серверу. Мы уже видим проблему и чиним. Попробуйте чуть позже.";
const string AllNodesFailedFreshKeyText="Настраиваем ваш доступ — на это нужно до пары минут. Попробуйте подключиться ещё раз чуть позже.";
const string ConnectBudgetText="Подключение затянулось, и мы прервали попытку. Нажмите «Повторить» — продолжим с другого сервера.";
const string StageFirstTimeText="Первый раз это занимает до двух минут — Windows ставит сетевой адаптер";
const string UnsupportedTransportText="Сервер перешёл на новый способ подключения — обновите Cydatra";
ToolTip _modeLineTip;Action _modeLineAction;
bool _errorNeedsSubscription,_errorDeviceLimit,_errorSupport,_errorChoosePlan;string _nodeName;string _clientToken;
string _accountEmail;bool _screenBusy;PlansMode _plansOpenMode;PaymentForm _paymentForm;string _paymentReturnCode;BufferedPanel _sectionPanel;
Form _sectionForm;Action _sectionAfterClose;Rectangle _restoreBounds;int _homeClientHeight,_homeClientWidth;Point _sectionAnchor;Size _sectionDesired;
bool _accountClosedHero;
int _errorCardRevision;string _errorCardText;bool _sectionLayoutBusy;string _demoSection;bool _refreshBusy;int _subEmptyReported,_subAccessReported;long _lastPrecheckTicks;
static MainForm _liveInstance;ToolTip _bellTip;const int NoticeMaxWidth=560;
const string ModeCaveatDetails="Соединение работает, но часть сайтов и запросов на этом компьютере\r\nможет открываться в обход VPN. Обычно помогает перезагрузка;\r\nесли не помогло — напишите в поддержку, приложив журнал.";
internal const int QuestMenuTitleMaxChars=40;
PhoneForm.PhonePart _phonePart;InstallPartForm _installPartForm;
ReferralState _referralData;string _referralToken;bool _referralFetching;bool _referralLoadFailed;
internal const int ReferralFetchFloorMs=30000;int _referralOkTick;bool _referralHaveOkTick;QuestForm _referralAskedForm;
string _referralStartToken;string _referralClaimToken;bool? _trialOfferStored;bool _trialOfferStoredRead;bool _authStartOnRegister;
const int WmMouseWheel=522;bool _wheelFilterAdded;int _offerPromoChecked;const int HwidWaitForOfferMs=30000;
const int SubRevWaitForFetchMs=35000;string _offerClaimQueuedToken;OfferInfo _liveOffer;
string _publicOfferEtag;
const string SupportNoticeTitle="Поддержка ответила",SupportNoticeText="Откройте чат, чтобы прочитать ответ.";
const string OfferNoticeTitle="Для вас персональная скидка",OfferNoticeText="Откройте Cydatra, чтобы посмотреть предложение.";
const string TrialLastDayNoticeTitle="Пробный период кончается";
const string TrialLastDayNoticeBody="Выберите тариф, чтобы доступ не прервался.";
const string TrialEndedNoticeTitle="Пробный период закончился";
const string TrialEndedNoticeBody="Выберите тариф — доступ вернётся сразу.";
SupportGate _supportGate;volatile bool _billingScreenOpen;volatile bool _supportChatOpen;int _lastPaymentTick;
long _expiresAtUtcTicks;
const uint FlashwStop=0;const uint FlashwTray=0x2;const uint FlashwTimerNoFg=0xC;

/// <summary>
/// P/Invoke into user32 `FlashWindowEx`, taking a `FlashInfo` structure by reference. The flag
/// constants above are the values given to it.
/// </summary>
[DllImport("user32.dll")]static extern bool FlashWindowEx(ref FlashInfo info);
const string AuthRequiredCode="auth_required",BadSubUrlCode="bad_sub_url",SignedOutSignInText="Вы вышли из аккаунта — войдите, чтобы продолжить.",
SignedOutConnectText="Вы вышли из аккаунта — войдите, чтобы подключиться.";
/// <summary>
/// Length caps in characters. 2*1024*1024 is 2,097,152.
/// </summary>
const int CoreTailLineChars=470,CoreCircleMaxChars=2*1024*1024;
const int WmPowerBroadcast=0x218;const int PbtApmResumeAutomatic=18;const int PbtApmResumeSuspend=7;const int WmEndSession=0x16;
const string RestoreStatusText="Восстанавливаем подключение…";
int _proxyGuardStuck;bool _proxyGuardWarned;bool _proxyGuardBusy;volatile bool _proxyGuardSawCalm;
const string SubscriptionNotReadyText="Не удалось получить серверы. Попробуйте ещё раз.";
bool _offerFormOpen;volatile bool _startupOfferSettled;volatile bool _startupOfferShown;
long? _trialNoticeKey;int _trialNoticeMarks;bool _trialNoticeLoaded;volatile bool _trialWasTrialSnapshot;bool _trialBlockSeen;
int _trialLastDayAttempts;int _trialEndedAttempts;int? _trialNoticeCheckTick;
bool _trialClockSkipLogged;bool _trialNoticeBusy;
long? _funnelTrialBlockedKey;List<ServiceNoticeMemory.Record> _serviceNoticesSeen;bool _serviceNoticesLoaded;ServiceNotice _serviceNoticePending;
int? _serviceNoticePendingTick;ServiceNotice _stripNotice;BroadcastDesk _broadcastDesk;bool _broadcastsLoaded;bool _broadcastDialogOpen;
bool _broadcastPromptQueued;BroadcastBar _broadcastBar;ToolTip _broadcastBarTip;
volatile TelegramProxyForm _tgForm;TelegramSocksForwarder _tgForwarder;bool _tgTab;string _tgTabTitle;TelegramPresence _tgPresence;
/// <summary>
/// Scan window at the end of the core's run output: 64*1024 = 65,536 characters.
/// </summary>
const int CoreRunTailScanChars=64*1024;ServerDocForm _serverDocForm;
internal Func<string,string> LinkOpener;bool _sideNavYielded;static bool _evidenceWrittenOnce;static int _lastEvidenceTick;
/// <summary>
/// Evidence is written at most once per 10*60*1000 = 600,000 ms, which is ten minutes.
/// </summary>
const int EvidenceLineChars=470,EvidenceIntervalMs=10*60*1000;static int _evidenceSkipped;
internal static Size? PreviewArea;const int UpdateCheckFailCauseLimit=16;
/// <summary>
/// The location row reuses the server-button band height, so it is 44.
/// </summary>
internal const int LocationBand=ServerButtonBand;internal const int LocationDialMin=96;
/// <summary>
/// Format strings with a `{0}` placeholder, meant for `string.Format` with the country name.
/// </summary>
internal const string LocationFallbackTitleFormat="Страна «{0}» сейчас недоступна";
internal const string LocationFallbackHint="Подключили через «Авто» — интернет работает.";
internal const string LocationFallbackHintSecond="Вернём страну сами, как только она заработает.";
internal const string LocationDroppedTitleFormat="Страны «{0}» больше нет в списке";
internal const string LocationDroppedHint="Подключаем через «Авто».";
internal const string LocationDroppedHintSecond="Когда страна вернётся, её можно будет выбрать снова.";
internal const string LocationConnectAuto="Подключить через Авто";
internal const string LocationButtonTip="Страна сервера";
internal const string LocationNotAnsweringFormat="Страна «{0}» сейчас не отвечает";const int LocationPingSettleMs=5000;
LocationButton _locButton;
HeroNotice _locNotice;bool _locNoticeShown;bool _locNoticeKeepsModeLine;
bool _locButtonYielded;FlatButton _locAutoButton;Label _locErrorLine;ToolTip _locTip;LocationForm _locationForm;
PingRound _locPings;bool _locCatalogFetching;DateTime? _locPingTriedUtc;bool _locPingBusy;string _locPingPendingSource;
bool _locPingPendingForce;DateTime? _locReportAtUtc;DateTime? _locReportMuteUntilUtc;bool _locProbeBusy;
Timer _locFallbackTimer,_locPingSettleTimer;string _locPingSettleSource;string _locCatalogAfterHwid;volatile string _profilesLocation;
string _locSeedHost,_locSeedWire;int _locNetworkGen,_locPingsNetworkGen;string _locButtonSignature;
internal static int? PreviewShrink;
/// <summary>
/// The current epoch and mode are captured before the advance, because advancing changes
/// `ConnectEpoch`. The self-heal record is then closed under the attempt that was actually lost.
/// When `ended` is true, the advance is terminal and no UI update is posted. Otherwise the UI is
/// moved to Disconnecting and reconnect is cancelled on the new epoch. The fast shutdown cleanup is
/// queued either way. Its continuation has no `OnlyOnFaulted` option, so it runs even after a
/// failed cleanup. It flips the UI to Disconnected only if the state is still Disconnecting.
/// </summary>
void QueueSessionEndCleanup(bool ended){int lostSeq=ConnectEpoch;Cydatra.Core.ConnectionMode lostMode=_activeMode;
int epoch=AdvanceConnectEpoch(ended);if(!ended){OnCurrentUi(epoch,new Action(()=>{
CloseSelfHealWithoutSeries("cancelled",lostSeq,lostMode,"session ending");CancelAutoReconnect();SetState(ConnectionState.Disconnecting,"Отключение…");}));}
var cleanup=QueueSessionCleanup(TunStopReasonShutdown,true,fast:true);ObserveCleanup(cleanup);if(!ended){cleanup.ContinueWith(delegate{
OnCurrentUi(epoch,new Action(()=>{if(_state==ConnectionState.Disconnecting)SetState(ConnectionState.Disconnected,"Отключено");}));});}}
/// <summary>
/// Core and tunnel are marked stopping first, so their own handlers can tell this stop was
/// intended. The tunnel is then stopped (or only detached when `stopTunnel` is false), the core is
/// stopped, and the system proxy is restored. The first two steps are caught and logged by
/// exception type name, so a failure there does not skip the later steps. An exception from the
/// proxy restore faults the returned task.
/// </summary>
Task<bool> QueueSessionCleanup(string where,bool stopTunnel,bool fast=false,int gracefulMs=0)
{return QueueCleanup(()=>{_core.MarkStopping();if(stopTunnel)_tun.MarkStopping();
try{if(stopTunnel)StopTunnel(where,fast,gracefulMs);else DetachTunnel();}catch(Exception ex){AppLog.Write("network_cleanup_fail "+ex.GetType().Name);}
try{StopCore();}catch(Exception ex){AppLog.Write("core_stop_fail "+ex.GetType().Name);}RestoreSystemProxy(where);});}
/// <summary>
/// The network-wait and activation wakers run right after the advance. Threads blocked there
/// re-check and see that their epoch moved on, instead of sleeping out their full wait.
/// </summary>
int AdvanceConnectEpoch(bool terminal=false)
{var next=_connectionOperations.Advance(terminal);WakeNetworkWait();WakeActivation();return next;}
/// <summary>
/// The previous thread-static values are saved and restored, so nested use on the same thread gets
/// its own values back. The inner `finally` restores them even if `AbortStaleAttempt` throws. That
/// exception is logged and swallowed, so it never replaces an exception thrown by
/// `ConnectWorkerCore`.
/// </summary>
void ConnectWorker(int epoch,string source,bool fullTunnelRequested)
{var previousAttempt=_resourceAttempt;
var previousRetired=_resourceRetired;_resourceAttempt=epoch;_resourceRetired=false;
try{ConnectWorkerCore(epoch,source,fullTunnelRequested);}
finally{try{if(!_resourceRetired&&IsStale(epoch))AbortStaleAttempt(epoch);}catch(Exception ex){AppLog.Write("cancel_cleanup_fail "+ex.GetType().Name);}
finally{_resourceAttempt=previousAttempt;_resourceRetired=previousRetired;}}}
/// <summary>
/// Blocks the calling thread on `RunAsync` with the cleanup flag false. `GetAwaiter().GetResult()`
/// rethrows the task's own exception rather than an `AggregateException`.
/// </summary>
bool RunConnectOperation(int epoch,Action operation)
{return _connectionOperations.RunAsync(epoch,operation,false).GetAwaiter().GetResult();}
/// <summary>
/// Generic form. It passes `skipped` through to `RunAsync` alongside the operation and returns
/// whatever the task yields.
/// </summary>
T RunConnectOperation<T>(int epoch,Func<T> operation,T skipped)
{return _connectionOperations.RunAsync(epoch,operation,skipped,false).GetAwaiter().GetResult();}
/// <summary>
/// Queues `operation` as cleanup (last argument true) under the thread's attempt epoch, or under
/// the current owner when no attempt is set. The returned task is not awaited here. Callers either
/// block on it or pass it to `ObserveCleanup`.
/// </summary>
Task<bool> QueueCleanup(Action operation)
{var epoch=_resourceAttempt??_connectionOperations.Owner;
return _connectionOperations.RunAsync(epoch,operation,true);}
/// <summary>
/// The continuation runs only on fault, on the default scheduler, and logs the base exception's
/// type name. Reading `Exception` also marks the fault as observed.
/// </summary>
void ObserveCleanup(Task task)
{task.ContinueWith(failed=>AppLog.Write("connection_cleanup_fail "+(failed.Exception==null?"unknown":failed.Exception.GetBaseException().GetType().Name)),
CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted,TaskScheduler.Default);}
/// <summary>
/// Shared pattern: when `IsExecuting` is true, the stop runs inline with a 5000 ms limit. Otherwise
/// it is queued. Off the UI thread (`InvokeRequired` true) the caller waits for it. On the UI
/// thread the call returns at once and faults are only logged.
/// </summary>
void StopCore()
{if(_connectionOperations.IsExecuting){_core.Stop(5000);return;}var cleanup=QueueCleanup(()=>_core.Stop(5000));
if(InvokeRequired)cleanup.GetAwaiter().GetResult();else ObserveCleanup(cleanup);}
void DetachTunnel()
{if(_connectionOperations.IsExecuting){DetachTunnelCore();return;}var cleanup=QueueCleanup(DetachTunnelCore);
if(InvokeRequired)cleanup.GetAwaiter().GetResult();else ObserveCleanup(cleanup);}
/// <summary>
/// When called on the UI thread, the stop is queued and null is returned, so null means "not
/// finished yet" rather than a result.
/// </summary>
TunnelCleanupResult StopTunnel(string reason,bool fast=false,int gracefulMs=0)
{if(_connectionOperations.IsExecuting)return StopTunnelCore(reason,fast,gracefulMs);
var epoch=_resourceAttempt??_connectionOperations.Owner;
var cleanup=_connectionOperations.RunAsync(epoch,()=>StopTunnelCore(reason,fast,gracefulMs),(TunnelCleanupResult)null,true);
if(InvokeRequired)return cleanup.GetAwaiter().GetResult();ObserveCleanup(cleanup);return null;}
/// <summary>
/// Same inline-or-queue pattern as `StopCore`, applied to the tunnel process with the caller's
/// reason, `fast` flag and grace time.
/// </summary>
void StopTunProcess(string reason,bool fast,int gracefulMs)
{if(_connectionOperations.IsExecuting){StopTunProcessCore(reason,fast,gracefulMs);return;}
var cleanup=QueueCleanup(()=>StopTunProcessCore(reason,fast,gracefulMs));
if(InvokeRequired)cleanup.GetAwaiter().GetResult();else ObserveCleanup(cleanup);}
/// <summary>
/// A false return from the UI thread only means the restore was queued. The real outcome is known
/// only to callers that waited off the UI thread or ran inline.
/// </summary>
bool RestoreSystemProxy(string where)
{if(_connectionOperations.IsExecuting)return RestoreSystemProxyCore(where);
var epoch=_resourceAttempt??_connectionOperations.Owner;
var cleanup=_connectionOperations.RunAsync(epoch,()=>RestoreSystemProxyCore(where),false,true);
if(InvokeRequired)return cleanup.GetAwaiter().GetResult();ObserveCleanup(cleanup);return false;}
/// <summary>
/// Gives `PostIfCurrent` the epoch, the action, and a poster that runs the ready callback through
/// `OnUi`, so the action is marshalled onto the UI thread.
/// </summary>
void OnCurrentUi(int epoch,Action action)
{_connectionOperations.PostIfCurrent(epoch,ready=>OnUi(()=>ready()),action);}
#region Telemetry diagnostics gate
/// <summary>
/// Does nothing when telemetry is absent. The lock on `_diagnosticPolicyLock` serialises policy
/// changes. The debug epoch is replaced with a fresh GUID in "N" format (32 hex digits) only on an
/// allowed-to-disallowed change. Debug logging is switched off first, then the new policy is
/// applied.
/// </summary>
void ApplyTelemetryDebugPolicy(bool allowed)
{if(_telemetry==null)return;
lock(_diagnosticPolicyLock){try{if(!allowed&&AppSettings.DiagnosticDebugAllowed)
{_telemetry.DebugLogAllowed=false;
AppSettings.DiagnosticDebugEpoch=Guid.NewGuid().ToString("N");}
AppSettings.DiagnosticDebugAllowed=allowed;
// The policy apply is asynchronous. Its fault continuation only reads `t.Exception` so the fault
// counts as observed. Any synchronous exception in the block leaves `DebugLogAllowed` false.
_telemetry.ApplyDebugPolicy(allowed,AppSettings.DiagnosticDebugEpoch).ContinueWith(
t=>{var observed=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);
}catch{_telemetry.DebugLogAllowed=false;}}}
#endregion
}}
