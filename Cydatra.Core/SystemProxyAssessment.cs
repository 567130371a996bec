/*
 * Exception that carries a ProxyBlockReason with its message and inner exception; its
 * serialization constructor restores only the base exception state.
 */
using System;

namespace Cydatra.Core {
    [Serializable]
    public sealed class SystemProxyBlockedException : Exception {
        public SystemProxyBlockedException(ProxyBlockReason reason, string message, Exception inner)
            : base(message, inner) {
            Reason = reason;
        }

        private SystemProxyBlockedException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public ProxyBlockReason Reason { get; private set; }
    }
}
