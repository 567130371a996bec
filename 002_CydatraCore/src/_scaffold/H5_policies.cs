// TEMPORARY scaffold: delete this file once the real types below are written.
namespace Cydatra.Core {
public class ReconnectLoopDetector { public class LoopReport {} }
public class SelfHealTrack {}
public class VerdictTally {}
public class VerifyPlan {}
}
