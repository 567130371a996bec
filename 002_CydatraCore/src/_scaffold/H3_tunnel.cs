// TEMPORARY scaffold: delete this file once the real types below are written.
namespace Cydatra.Core {
public class EnvironmentReport {}
public class ListeningPortRow {}
public class NetworkRoutes {}
public class OwnedProcessStopResult { public virtual bool Changed=>false; public virtual string Summary()=>null; }
public class ProcessExitSnapshot {}
public class SockaddrInet {}
public class TunProcess { public class AdapterCandidate {} }
}
