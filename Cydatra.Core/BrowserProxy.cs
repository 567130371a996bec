/*
 * Declares the results of applying a proxy setting and the reasons it can be blocked. Every
 * blocking reason name maps onto one of five underlying values.
 */
namespace Cydatra.Core
{
    public enum ProxyApplyResult { Applied, Reverted, Ignored, Unknown }
    public enum ProxyBlockReason { None, PolicyLocked, Denied, SnapshotFailed, NotApplied, PolicyForcesEarlierSetting = PolicyLocked, BindDenied = Denied, OsDoesNotKeepSettings = Denied, PreviousSettingUnknown = SnapshotFailed, DidNotApply = NotApplied }
}
