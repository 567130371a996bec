using System;

namespace Cydatra.Core
{
    // Update availability piggybacked on a heartbeat response. OPTIONAL on the wire: a server
    // that predates it omits -> null, which reads as "no update advertised".
    public sealed class HeartbeatUpdateFlag
    {
        // X.Y.Z, or null when absent -> no update advertised.
        public string Version;
        // true when the advertised update is mandatory.
        public bool Mandatory;
    }

    // New-mail badge state, piggybacked on a heartbeat response. OPTIONAL on the wire: an old
    // server omits the whole object -> null, which reads as "no signal", never as "zero unread".
    public sealed class HeartbeatNotices
    {
        // Unread thread count for the Mail badge. Null = this response omitted the field.
        public int? SupportUnread;
        // Newest message id the client has seen server-side. Null = omitted by this response.
        public int? SupportLastMessageId;
        // Newest inbound message text. Null/empty means none was sent.
        public string SupportPreview;
        // true only while the account has an active staff offer pending.
        public bool OfferPending;
        // The campaign a positive badge refers to, so only a matching id is cleared.
        public string OfferCampaignId;
    }
}
