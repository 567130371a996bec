/*
 * Runs support-side jobs end to end. Each backend test opens its own StandIn, signs a fresh
 * account in through SignIn, drives one client against it (SupportChatApi, ContentApi,
 * HeartbeatClient with BroadcastPick and BroadcastLedger, or QuestApi), and asserts on what comes
 * back. Most clients are built on AppSettings.ClientApiBaseUrl, while HeartbeatClient takes
 * standIn.BaseUrl. The asserted replies come from the running StandIn, so both addresses must
 * reach it. The attachment-policy and broadcast-rule tests need no backend. The SOCKS test sets up
 * its own loopback target and relays through TelegramSocksForwarder, using ReadExactly to read
 * whole replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cydatra.App;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    /// <summary>
    /// Support chat, content cards, broadcasts, quests and the Telegram SOCKS forwarder: one job each
    /// through the program's own clients (against the stand-in where a backend is needed), plus the
    /// rules they rest on.
    /// </summary>
    public class SupportJobsTests
    {
        // The smallest PNG head the policy and the stand-in accept: signature + IHDR of a 2x3 image.
        private static readonly byte[] Png =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52,
            0, 0, 0, 2, 0, 0, 0, 3, 8, 6, 0, 0, 0, 0, 0, 0,
        };

        [Fact]
        public void ChatMessageWithPhotoGoesOutAndTheReplyComesBack()
        {
            // Each test owns its StandIn for the length of this using block, and every call below
            // runs inside it.
            using (var standIn = new StandIn())
            {
                // SignIn gives a fresh verified account, and its ClientToken authorises every chat
                // call below.
                AccountState account = SignIn(standIn);
                // A new Guid as the device id keeps this client from being tied to one made in
                // another test.
                var chat = new SupportChatApi(AppSettings.ClientApiBaseUrl, Guid.NewGuid().ToString(), AppSettings.AppTag, 10000);

                // The upload comes first because the message carries only attachment ids. The
                // returned attachment also carries the image size, checked below as 2 by 3.
                ChatAttachment photo = chat.UploadAttachment(account.ClientToken, Png);
                SentMessage sent = chat.SendMessage(account.ClientToken, "Не подключается", new List<string> { photo.Id }, null);
                // This StandIn route plays the support side. It queues a reply for this account
                // with one action of kind send_logs, which the client must surface as
                // ChatActionKind.SendLogs.
                standIn.Post("/stub/chat/reply", "{\"accountId\":\"" + account.AccountId + "\",\"text\":\"Пришлите журнал\","
                    + "\"actions\":[{\"id\":\"a1\",\"kind\":\"send_logs\",\"label\":\"Отправить журнал\"}]}");
                // The feed comes back in order: the user's own message first, then the support
                // reply.
                List<ChatMessage> feed = chat.FetchNew(account.ClientToken);

                Assert.Equal(2, feed.Count);
                Assert.Equal(sent.Id, feed[0].Id);
                Assert.Equal("Не подключается", feed[0].Text);
                Assert.Equal(photo.Id, Assert.Single(feed[0].Attachments).Id);
                // The 2 by 3 size matches the header in Png, so it is read from the image, not
                // supplied by the caller.
                Assert.Equal(new[] { 2, 3 }, new[] { photo.Width, photo.Height });
                // Downloading by id must give back exactly the uploaded bytes.
                Assert.Equal(Png, chat.DownloadAttachment(account.ClientToken, photo.Id));
                Assert.Equal("support", feed[1].Author);
                Assert.Equal(ChatActionKind.SendLogs, Assert.Single(feed[1].Actions).Kind);
                // A second fetch is empty, which shows the client moved its position past both
                // messages.
                Assert.Empty(chat.FetchNew(account.ClientToken));
                // MarkRead takes LastFetchedId, the id the last fetch stopped at, here the support
                // reply.
                Assert.True(chat.MarkRead(account.ClientToken, chat.LastFetchedId));
            }
        }

        [Fact]
        public void AttachmentPolicyRefusesEmptyTooLargeAndWrongType()
        {
            // The minimal Png passes every rule.
            Assert.True(AttachmentPolicy.Check(Png).Ok);
            // An empty array is refused.
            Assert.False(AttachmentPolicy.Check(new byte[0]).Ok);
            // The second argument gives the size to judge. 8 * 1024 * 1024 + 1 = 8388609 bytes is
            // one byte over the limit, and the error names 8 МБ.
            AttachmentCheck tooLarge = AttachmentPolicy.Check(Png, 8L * 1024 * 1024 + 1);
            Assert.False(tooLarge.Ok);
            Assert.Contains("8 МБ", tooLarge.Error);
            // GIF bytes are refused by type, and the error names PNG.
            AttachmentCheck gif = AttachmentPolicy.Check(Encoding.ASCII.GetBytes("GIF89a......"));
            Assert.False(gif.Ok);
            Assert.Contains("PNG", gif.Error);
            // CanAddMore takes the count already attached: two still allows another, three does
            // not.
            Assert.True(AttachmentPolicy.CanAddMore(2));
            Assert.False(AttachmentPolicy.CanAddMore(3));
            // No StandIn is running here and the base URL is a bare loopback port, yet the three
            // bytes must raise ApiException with code attachment_rejected, the policy's refusal.
            var chat = new SupportChatApi("http://127.0.0.1:9", "device", AppSettings.AppTag, 1000);
            Assert.Equal("attachment_rejected", Assert.Throws<ApiException>(() => chat.UploadAttachment("token", new byte[] { 1, 2, 3 })).Code);
        }

        [Fact]
        public void ContentCardIsStoredAndReadBackFromTheCache()
        {
            using (var standIn = new StandIn())
            {
                // The cache is deleted before and after the test, so a leftover file cannot
                // satisfy the reopened store, and the test leaves nothing behind.
                ContentCache.Delete();
                try
                {
                    var api = new ContentApi(AppSettings.ClientApiBaseUrl, Guid.NewGuid().ToString(), AppSettings.AppTag, 10000);
                    // A null ETag asks for the full content of every slot in ContentStore.Slots.
                    ContentFetchResult fresh = api.Fetch(ContentStore.Slots, null, null);
                    Assert.Equal(ContentFetchStatus.Ok, fresh.Status);
                    var store = new ContentStore(api);
                    // Apply must accept the fresh body together with its ETag. The reopened store
                    // below proves it reached ContentCache.
                    Assert.True(store.Apply(fresh.Body, fresh.ETag));

                    // A second store must show the same phone card title and a non-empty feed,
                    // read back from the cache that Apply wrote.
                    var reopened = new ContentStore(api);
                    Assert.Equal(store.Doc("phone").Title, reopened.Doc("phone").Title);
                    Assert.NotEmpty(reopened.Feed);
                    // Right after applying, the cached copy is not stale.
                    Assert.False(reopened.IsStale());
                    // Sending the stored ETag back gets NotModified, which lets a client keep its
                    // cached copy.
                    Assert.Equal(ContentFetchStatus.NotModified, api.Fetch(ContentStore.Slots, fresh.ETag, null).Status);
                }
                finally
                {
                    // Runs even when an assertion fails, so the cache file never outlives the
                    // test.
                    ContentCache.Delete();
                }
            }
        }

        [Fact]
        public void BroadcastReachesThePulseAndItsModalIsPickedOnce()
        {
            using (var standIn = new StandIn())
            {
                AccountState account = SignIn(standIn);
                standIn.Post("/stub/broadcast", "{\"id\":\"works\",\"data\":{\"title\":\"Плановые работы\","
                    + "\"spans\":[{\"text\":\"" + string.Concat(Enumerable.Repeat("Пункт\\n", 66)) + "\"}],\"display\":\"modal\",\"repeat\":\"once\"}}");
                IList<BroadcastNotice> live = null;
                // The snapshot factory only has to return an empty PulseSnapshot.
                // OnBroadcastNotices captures the notice list the pulse delivers.
                var pulse = new HeartbeatClient(standIn.BaseUrl, AppSettings.AppTag, () => new PulseSnapshot())
                {
                    DeviceId = Guid.NewGuid().ToString(),
                    Enabled = true,
                    OnBroadcastNotices = (notices, fromPulse) => live = notices
                };
                // The token is set before Beat, so the beat is made as the signed-in account.
                pulse.SetClientToken(account.ClientToken);
                // The next lines read live right after this call, so the callback must have run by
                // the time Beat returns.
                pulse.Beat(false);
                var ledger = new BroadcastLedger();
                DateTime now = DateTime.UtcNow;

                // The ledger is empty, so the once-only modal is due and Modal must pick it.
                BroadcastNotice notice = BroadcastPick.Modal(live, ledger, now);
                Assert.Equal("works", notice == null ? null : notice.Id);
                // A long message at 150 % scaling: the window stops at its height cap in layout points.
                using (Dpi.SimulateDpi(144))
                using (BroadcastForm modal = BroadcastForm.AtLaunch(notice, false))
                    Assert.Equal(672, modal.ClientSize.Height);
                // Records the showing. The ledger is then round-tripped through ToJson and
                // Restore, as across a restart, before the repeat check.
                ledger.NoteModalShown(notice.Id, now);
                var restored = new BroadcastLedger();
                restored.Restore(ledger.ToJson());

                // Two days later the once-only notice is still not picked from the restored
                // ledger, so the record survived serialisation.
                Assert.Null(BroadcastPick.Modal(live, restored, now.AddDays(2)));
                // A notice with modal display is not offered as a banner.
                Assert.Null(BroadcastPick.Banner(live, restored, now));
            }
        }

        [Fact]
        public void BroadcastRulesRepeatFreshestAndNeverAgain()
        {
            // A fixed UTC instant makes every offset below exact.
            DateTime now = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var older = new BroadcastNotice { Id = "a", Display = BroadcastDisplay.Modal, Repeat = BroadcastRepeat.Daily, CreatedAtUtc = now.AddHours(-2) };
            var newer = new BroadcastNotice { Id = "b", Display = BroadcastDisplay.Banner, CreatedAtUtc = now.AddHours(-1) };
            var ledger = new BroadcastLedger();

            // Freshest goes by CreatedAtUtc: b, one hour old, beats a, two hours old, whatever
            // their display.
            Assert.Same(newer, BroadcastPick.Freshest(new[] { older, newer }));
            ledger.NoteModalShown("a", now);
            // Daily repeat: 23 hours after a showing the modal is not due, and 25 hours after it
            // is, so the boundary lies between.
            Assert.False(ledger.ModalDue(older, now.AddHours(23)));
            Assert.True(ledger.ModalDue(older, now.AddHours(25)));
            Assert.True(ledger.BannerDue(newer, now));
            // MarkNeverAgain returns true the first time and false for a duplicate. After it, the
            // banner is no longer due.
            Assert.True(ledger.MarkNeverAgain("b"));
            Assert.False(ledger.MarkNeverAgain("b"));
            Assert.False(ledger.BannerDue(newer, now));
            // ModalBlocker takes eight flags and returns a blocker name or null. With the first
            // and last flags set it reports open; with only the last set nothing blocks.
            Assert.Equal("open", BroadcastPick.ModalBlocker(true, false, false, false, false, false, false, true));
            Assert.Null(BroadcastPick.ModalBlocker(false, false, false, false, false, false, false, true));
        }

        [Fact]
        public void QuestIsStartedFilledAndSubmitted()
        {
            using (var standIn = new StandIn())
            {
                AccountState account = SignIn(standIn);
                var quest = new QuestApi(AppSettings.ClientApiBaseUrl, Guid.NewGuid().ToString(), AppSettings.AppTag, 10000);

                // The offered campaign's id drives both Start and Submit.
                QuestSnapshot offered = quest.Fetch(account.ClientToken);
                QuestSnapshot started = quest.Start(account.ClientToken, offered.Campaign.Id);
                // Submit takes the attempt number from the Start reply along with the report
                // fields. The link key is read back from Participation.Report.
                QuestSnapshot submitted = quest.Submit(account.ClientToken, offered.Campaign.Id, started.Participation.Attempt,
                    new Dictionary<string, string> { { "link", "https://reviews.example/cydatra" }, { "comment", "Всё работает" } });

                Assert.Equal(QuestState.Available, offered.Participation.State);
                Assert.Equal(QuestState.Started, started.Participation.State);
                Assert.Equal(QuestState.Submitted, submitted.Participation.State);
                Assert.Equal("https://reviews.example/cydatra", submitted.Participation.Report["link"]);
                // A new Fetch still shows Submitted, so the state is kept by the backend and not
                // only echoed in the Submit reply.
                Assert.Equal(QuestState.Submitted, quest.Fetch(account.ClientToken).Participation.State);
            }
        }

        [Fact]
        public void SocksConnectionIsRelayedToALocalListener()
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            int targetPort = ((IPEndPoint)target.LocalEndpoint).Port;
            // The target gathers exactly four bytes across partial reads, answers pong, then
            // closes its side.
            var echo = new Thread(() =>
            {
                using (TcpClient peer = target.AcceptTcpClient())
                {
                    NetworkStream s = peer.GetStream();
                    var buffer = new byte[4];
                    int got = 0;
                    while (got < 4) got += s.Read(buffer, got, 4 - got);
                    s.Write(Encoding.ASCII.GetBytes("pong"), 0, 4);
                }
            });
            echo.Start();
            using (var forwarder = new TelegramSocksForwarder(() => 0))
            {
                // Port is only read after Start reports success.
                Assert.True(forwarder.Start());
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, forwarder.Port);
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    // SOCKS5 greeting: version 5, one method, method 0 (no authentication). The
                    // forwarder must answer version 5, method 0.
                    stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
                    Assert.Equal(new byte[] { 5, 0 }, ReadExactly(stream, 2));
                    stream.Write(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(targetPort >> 8), (byte)targetPort }, 0, 10);
                    // The reply to an IPv4 connect is ten bytes, and byte 1 carries the status
                    // code.
                    byte[] reply = ReadExactly(stream, 10);
                    Assert.Equal(TelegramSocksForwarder.ReplySucceeded, reply[1]);
                    // Once connected, bytes pass straight through: ping reaches the target and its
                    // pong comes back.
                    stream.Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                    Assert.Equal("pong", Encoding.ASCII.GetString(ReadExactly(stream, 4)));
                }
            }
            // Waits at most ten seconds for the target thread before stopping the listener.
            echo.Join(10000);
            target.Stop();
            // ReplyFor maps a socket error to a SOCKS reply code, here refused to
            // ReplyConnectionRefused.
            Assert.Equal(TelegramSocksForwarder.ReplyConnectionRefused, TelegramSocksForwarder.ReplyFor(SocketError.ConnectionRefused));
        }

        /// <summary>
        /// Registers and verifies a new account. The address includes the StandIn port, so it
        /// differs per StandIn, and ReadCode gets that address's code from the StandIn.
        /// </summary>
        private static AccountState SignIn(StandIn standIn)
        {
            var auth = new AuthApi(AppSettings.ClientApiBaseUrl, Guid.NewGuid().ToString(), AppSettings.AppTag, 10000);
            string email = "support" + standIn.Port + "@mail.ru";
            auth.Register(null, email, "correct-horse-9");
            return auth.VerifyEmail(standIn.ReadCode(email));
        }

        /// <summary>
        /// Loops because one Read may return fewer bytes than asked. A read of zero or less means
        /// the peer closed, and it is raised as EndOfStreamException instead of looping on.
        /// </summary>
        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buffer, got, count - got);
                if (n <= 0) throw new EndOfStreamException();
                got += n;
            }
            return buffer;
        }
    }
}
