// TEMPORARY scaffold: delete this file once the real types below are written.
namespace Cydatra.Core {
public class BoundedLogWriter {}
public class BoundedRunLogBuffer {}
public class NativeLogPump {}
}
