/*
 * Holds one parsed subscription notice; ServiceNotices.ParseOne fills it, leaving dates null when
 * absent or unparseable.
 */
using System;

namespace Cydatra.Core
{
    public sealed class ServiceNotice
    {
        public string Id;
        public ServiceNoticeKind Kind;
        public string Category;
        public DateTime? CreatedAtUtc;
        public DateTime? AccessUntilUtc;
        public bool Trial;
        public bool Autorenew;
    }
}
