/*
 * Runs a borderless support chat window. It builds a message feed, a composer, a card shown while
 * support is closed, a contacts strip and a notice strip, and it keeps an id-sorted message list
 * that grows from its own sends and from a timer-driven background poll. Sending, photo uploads,
 * polling, read acknowledgements and the contacts refresh all run on thread-pool threads and come
 * back to the UI thread only through OnUi. Shared UI state (_sending, _offline, _customNotice,
 * _failed and the server gate) is read by UpdateNotice, UpdateSendButton and RefreshFeed, so every
 * handler calls these after it changes that state. A demo mode created by CreateForPreview fills
 * in fixed messages and skips saving and networking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>Чат с поддержкой прямо в программе: история тянется у сервера, новые сообщения приходят
    /// опросом в фоне. Запросы идут в фоновом потоке.</summary>
    public sealed class ChatForm : Form, IMessageFilter
    {
        /// <summary>
        /// Design-pixel window size that FitToScreen hands to WindowFit.Fit. PreferredHeight is
        /// also the width of the demo photo bitmap and of its attachment metadata.
        /// </summary>
        private const int PreferredWidth = 700;
        private const int PreferredHeight = 640;
        /// <summary>
        /// Minimum form size. MinimumHeightPx also serves, DPI-scaled, as the upper bound on the
        /// closed card's width in LayoutClosedPanel.
        /// </summary>
        private const int MinimumWidthPx = 440;
        private const int MinimumHeightPx = 420;
        /// <summary>
        /// Interval of the WinForms timer, so Poll runs on the UI thread every 4 seconds while a
        /// token exists.
        /// </summary>
        private const int PollIntervalMs = 4000;
        private const int SurfaceInset = 6;
        /// <summary>
        /// Width in client pixels of the edge band that WndProc reports as a resize grip; the value
        /// is not DPI-scaled.
        /// </summary>
        private const int ResizeBorder = 6;
        /// <summary>
        /// Win32 message ids for the non-client hit test and the mouse wheel. The Ht* values below
        /// are the standard hit-test results that WndProc returns for the client area, the sides
        /// and the corners.
        /// </summary>
        private const int WmNcHitTest = 0x0084;
        private const int WmMouseWheel = 0x020A;
        private const int HtClient = 1;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;

        private readonly SupportChatApi _chat;
        /// <summary>
        /// Conversation shown in the feed, kept sorted ascending by Id by Add. _knownIds holds the
        /// same ids so a message that arrives twice, from a poll or a local add, is dropped.
        /// </summary>
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        private readonly HashSet<long> _knownIds = new HashSet<long>();
        private readonly bool _demo;
        /// <summary>
        /// Per-action-id results of chat actions. Outside demo it is loaded from and saved to
        /// AppSettings, so a finished action stays finished after the window reopens.
        /// </summary>
        private ChatActionMemory _actionMemory = new ChatActionMemory();
        /// <summary>
        /// Paths chosen for the next message and not yet sent. They are copied and cleared by Send,
        /// shown as chips, and capped by AttachmentPolicy.CanAddMore.
        /// </summary>
        private readonly List<string> _pendingFiles = new List<string>();
        /// <summary>
        /// Images used only by the preview, keyed by attachment id. ProvideImage checks them before
        /// the loader, and Dispose releases them.
        /// </summary>
        private readonly Dictionary<string, Image> _demoImages = new Dictionary<string, Image>(StringComparer.Ordinal);
        private string _clientToken;
        private ChatFeed _feed;
        private TextBox _input;
        private Label _placeholder;
        private FlatButton _sendButton;
        private ClipButton _attachButton;
        private AttachmentStrip _chips;
        private BufferedPanel _composer;
        private Card _inputCard;
        private BufferedPanel _closedPanel;
        private Card _closedCard;
        private Label _closedTitle;
        private Label _closedText;
        private Label _closedUntil;
        private LinkText _closedShowFeed;
        /// <summary>
        /// Set when the user asks to see the history while support is closed. ApplySupportGate
        /// clears it when the gate opens or newly closes.
        /// </summary>
        private bool _closedFeedRequested;
        private NoticeStrip _notice;
        private System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Set on the UI thread in Poll and cleared in PollWorker's finally on a pool thread. It is
        /// volatile for that reason, and it keeps at most one fetch in flight.
        /// </summary>
        private volatile bool _polling;
        /// <summary>
        /// True from StartSend until OnSent or OnSendFailed. It blocks a second send, the attach
        /// button, and action clicks (through StateOf).
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Highest message id already reported as read. It is read and written only inside
        /// TryAckRead on pool threads.
        /// </summary>
        private long _ackedReadId;
        /// <summary>
        /// Set once MarkRead returns false. After that no read acknowledgements are sent for the
        /// life of this form.
        /// </summary>
        private bool _readAckUnsupported;
        /// <summary>
        /// Ids for local notes and for sends without a server id count down from long.MaxValue, for
        /// example MaxValue, then MaxValue-1. They therefore sort after server ids below them, and
        /// a later local entry sorts before an earlier one.
        /// </summary>
        private long _localIdSeed = long.MaxValue;
        /// <summary>
        /// False until the first successful fetch. Until then RefreshFeed shows the loading state
        /// and OnFetched forces a redraw.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Set when a poll or a send fails in a way IsNetworkFailure classes as network. A
        /// successful fetch or send clears it.
        /// </summary>
        private bool _offline;
        /// <summary>
        /// The last message that could not be sent, with its files and action report. The feed
        /// shows it with a retry that goes through RetryFailed, and StartSend clears it.
        /// </summary>
        private FailedMessage _failed;
        /// <summary>
        /// Optional host hook for chat action buttons. When null, a click is recorded as done
        /// locally. Otherwise the request's Complete callback must be called, on any thread, to
        /// finish the action.
        /// </summary>
        public Action<ChatActionRequest> ActionHandler;
        /// <summary>
        /// Composer height without chips. UpdateChips adds ChipsHeight while files are pending, and
        /// ChipsHeight is also the attach button's width.
        /// </summary>
        private const int ComposerBaseHeight = 102;
        private const int ChipsHeight = 34;
        private const string AttachmentsUnavailableText = "Обновление сервера ещё едет — попробуйте позже";
        private AttachmentLoader _loader;
        /// <summary>
        /// Error or status text shown in the notice strip, ahead of the offline and signed-out
        /// texts. UpdateContactsStrip compares it with SignedOutText to decide whether the contacts
        /// strip appears.
        /// </summary>
        private string _customNotice;
        private const int ContactsRowHeight = 24;
        private Label _eta;
        private SupportContacts _contacts;
        private BufferedPanel _contactsStrip;
        private LinkText _stripTelegram;
        private LinkText _stripEmail;
        private Label _stripLead;
        private LinkText _closedTelegram;
        private LinkText _closedEmail;
        internal const string DefaultEta = "Обычно отвечаем в течение дня";
        internal const string SignedOutText = "Вы вышли из аккаунта — войдите, чтобы написать в поддержку.";
        /// <summary>
        /// Static, so the 10-minute refresh throttle covers every chat window in the process. It is
        /// read and written through Interlocked.
        /// </summary>
        private static long _contactsFetchedTicks;
        private const int ContactsRefreshMinutes = 10;
        /// <summary>
        /// Fixed contacts payload used only by CreateForPreview, parsed with SupportContacts.Parse
        /// like a server response.
        /// </summary>
        private const string DemoContactsBody = "{\"telegram\":{\"username\":\"helpdesk_demo\",\"url\":\"https://t.me/helpdesk_demo\",\"title\":\"Поддержка в Telegram\"},\"email\":{\"address\":\"support@helpdesk.example\",\"url\":\"mailto:support@helpdesk.example\",\"title\":\"Написать на почту\"},\"hours\":\"ежедневно, 10:00-22:00 МСК\",\"responseTime\":\"обычно отвечаем в течение часа\"}";

        /// <summary>
        /// Entry point for real use. acquireToken may be null. When it is set, SendWorker calls it
        /// on a pool thread if the token is empty at send time.
        /// </summary>
        public ChatForm(SupportChatApi chat, string clientToken, Func<string> acquireToken)
            : this(chat, clientToken, acquireToken, demo: false)
        {
        }

        /// <summary>
        /// Order matters here. The api cursor is reset and the stored action memory and cached
        /// contacts are loaded before Build, because Build reads _contacts for the ETA line.
        /// RefreshFeed needs the _feed that Build creates, and design scaling runs last, once all
        /// controls exist.
        /// </summary>
        private ChatForm(SupportChatApi chat, string clientToken, Func<string> acquireToken, bool demo)
        {
            _chat = chat;
            _clientToken = clientToken;
            _acquireToken = acquireToken;
            _demo = demo;
            if (_chat != null) _chat.ResetCursor();
            if (!_demo)
            {
                // Unreadable stored action data falls back to an empty memory, so the window still
                // opens.
                try { _actionMemory = ChatActionMemory.Parse(AppSettings.ChatActionsDone); }
                catch (Exception) { _actionMemory = new ChatActionMemory(); }
                _contacts = LoadCachedContacts();
            }
            if (_chat != null && !_demo)
            {
                _loader = new AttachmentLoader(_chat, () => _clientToken);
                // The loader's Loaded event is routed through OnUi, so the feed repaints on the UI
                // thread once an attachment image arrives.
                _loader.Loaded += _ => OnUi(delegate { _feed.Invalidate(); });
            }
            Build();
            RefreshFeed(toBottom: true);
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Builds a demo window for a named state such as closed, signedout, loading, actions,
        /// empty or offline; any other value gives the default conversation. A trailing
        /// "nocontacts" suffix is cut off together with any dashes before it and leaves the
        /// contacts unset. For example, "closed-nocontacts" becomes "closed" without contacts, and
        /// "offline" keeps the demo contacts.
        /// </summary>
        internal static ChatForm CreateForPreview(string state)
        {
            var form = new ChatForm(null, "ct_preview", null, demo: true);
            state = state ?? string.Empty;
            if (state.EndsWith("nocontacts", StringComparison.OrdinalIgnoreCase))
            {
                state = state.Substring(0, state.Length - "nocontacts".Length).TrimEnd('-');
            }
            else
            {
                form.ApplyContacts(SupportContacts.Parse(DemoContactsBody));
            }
            form.ApplyDemoState(state);
            return form;
        }

        /// <summary>Клиентский токен текущей истории чата.</summary>
        public string ClientToken { get { return _clientToken; } }

        /// <summary>
        /// In WinForms docking the last control added takes the edge first. The title bar, added
        /// after the surface, therefore sits on top of the form. Inside the surface the notice
        /// strip lies above the contacts strip, the composer docks at the bottom, and the feed and
        /// the closed panel share the Fill area, with ApplyClosedLayout showing only one of them.
        /// </summary>
        private void Build()
        {
            Text = "Cydatra — поддержка";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding leaves room for the border that OnPaint draws around the
            // borderless form.
            Padding = new Padding(1);
            // Lets Escape reach OnKeyDown and close the window even while the text box has focus.
            KeyPreview = true;
            MinimumSize = new Size(MinimumWidthPx, MinimumHeightPx);
            // The size is fitted to the screen work area before any child controls are added.
            ClientSize = FitToScreen();

            var surface = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg, Padding = new Padding(16) };
            Controls.Add(surface);

            var title = new TitleBar { Text = "Поддержка" };
            title.MinimizeRequested += delegate { WindowState = FormWindowState.Minimized; };
            title.CloseRequested += delegate { Close(); };
            Controls.Add(title);

            _feed = new ChatFeed { Dock = DockStyle.Fill };
            _feed.RetryRequested += delegate { RetryFailed(); };
            _feed.ImageProvider = ProvideImage;
            _feed.AttachmentClicked += OpenAttachment;
            _feed.ActionClicked += OnActionClicked;
            surface.Controls.Add(_feed);

            surface.Controls.Add(BuildClosedPanel());
            surface.Controls.Add(BuildComposer());
            surface.Controls.Add(BuildContactsStrip());

            _notice = new NoticeStrip { Dock = DockStyle.Top, Visible = false };
            surface.Controls.Add(_notice);

            UpdateNotice();
            UpdateSendButton();
        }

        /// <summary>
        /// Builds the card shown while support is closed: title, text, optional reopening time,
        /// contact links and a link to the conversation. LayoutClosedPanel positions these controls
        /// and runs on every resize of the panel.
        /// </summary>
        private Control BuildClosedPanel()
        {
            _closedPanel = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg, Visible = false };

            _closedCard = new Card { InnerPad = 16 };
            _closedPanel.Controls.Add(_closedCard);

            _closedTitle = new Label { AutoSize = false, Font = Brand.FontTitle, ForeColor = Brand.Text, BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };
            _closedCard.Controls.Add(_closedTitle);

            _closedText = new Label { AutoSize = false, Font = Brand.FontBody, ForeColor = Brand.TextMuted, BackColor = Color.White,
                TextAlign = ContentAlignment.TopCenter, UseMnemonic = false };
            _closedCard.Controls.Add(_closedText);

            _closedUntil = new Label { AutoSize = false, Font = Brand.FontSmall, ForeColor = Brand.TextSubtle, BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, Visible = false };
            _closedCard.Controls.Add(_closedUntil);

            _closedTelegram = NewContactLink(ContentAlignment.MiddleCenter, Color.White, () => _contacts == null ? null : _contacts.Telegram);
            _closedCard.Controls.Add(_closedTelegram);
            _closedEmail = NewContactLink(ContentAlignment.MiddleCenter, Color.White, () => _contacts == null ? null : _contacts.Email);
            _closedCard.Controls.Add(_closedEmail);

            _closedShowFeed = new LinkText { Text = "Показать переписку", TextAlign = ContentAlignment.MiddleCenter, Visible = false };
            // Reveals the feed under a closed gate. ApplyClosedLayout honours this only when the
            // gate allows reading.
            _closedShowFeed.Click += delegate { _closedFeedRequested = true; ApplyClosedLayout(); };
            _closedCard.Controls.Add(_closedShowFeed);

            _closedPanel.Resize += delegate { LayoutClosedPanel(); };
            return _closedPanel;
        }

        /// <summary>
        /// Stacks the card's rows and centres the card, skipping rows whose text is empty. Example
        /// at 96 DPI with a 600-pixel panel: width = min(420, max(220, 600-32)) = 420, inner width
        /// 388. With 40 pixels of text, no reopening time, two contact rows and the link, the
        /// height is 16+26+8+40+8+44+8+22+16 = 188.
        /// </summary>
        private void LayoutClosedPanel()
        {
            if (_closedPanel == null || _closedCard == null || _closedPanel.Width <= 0) return;
            int margin = Dpi.Scale(this, 16);
            int pad = Dpi.Scale(this, 16);
            int cardWidth = Math.Min(Dpi.Scale(this, MinimumHeightPx), Math.Max(Dpi.Scale(this, 220), _closedPanel.Width - margin * 2));
            int innerWidth = cardWidth - pad * 2;
            int titleH = Dpi.Scale(this, 26);
            int textH = MeasureLabelHeight(_closedText, innerWidth);
            // Depends on ApplyClosedLayout having set the reopening text first; an empty text
            // drops the row and its half gap.
            int untilH = _closedUntil.Text.Length > 0 ? Dpi.Scale(this, 20) : 0;
            bool linkVisible = ClosedFeedLinkWanted();
            int linkH = linkVisible ? Dpi.Scale(this, 22) : 0;
            int contactH = Dpi.Scale(this, 22);
            // ApplyContactLinks leaves a link's text empty when that contact is missing, so text
            // length decides whether the row takes space.
            bool hasTg = _closedTelegram.Text.Length > 0;
            bool hasMail = _closedEmail.Text.Length > 0;
            int contactRows = (hasTg ? 1 : 0) + (hasMail ? 1 : 0);

            int gap = Dpi.Scale(this, 8);
            int cardHeight = pad + titleH + gap + textH + (untilH > 0 ? gap / 2 + untilH : 0)
                + (contactRows > 0 ? gap + contactRows * contactH : 0)
                + (linkH > 0 ? gap + linkH : 0) + pad;
            int cardX = Math.Max(0, (_closedPanel.Width - cardWidth) / 2);
            // The card is vertically centred but never placed higher than the margin, even on a
            // short panel.
            int cardY = Math.Max(margin, (_closedPanel.Height - cardHeight) / 2);
            _closedCard.SetBounds(cardX, cardY, cardWidth, cardHeight);

            int y = pad;
            _closedTitle.SetBounds(pad, y, innerWidth, titleH);
            y += titleH + gap;

            _closedText.SetBounds(pad, y, innerWidth, textH);
            y += textH;
            if (untilH > 0)
            {
                y += gap / 2;
                _closedUntil.SetBounds(pad, y, innerWidth, untilH);
                y += untilH;
            }
            if (contactRows > 0)
            {
                y += gap;
                if (hasTg)
                {
                    _closedTelegram.SetBounds(pad, y, innerWidth, contactH);
                    y += contactH;
                }
                if (hasMail)
                {
                    _closedEmail.SetBounds(pad, y, innerWidth, contactH);
                    y += contactH;
                }
            }
            if (linkH > 0)
            {
                y += gap;
                _closedShowFeed.SetBounds(pad, y, innerWidth, linkH);
            }
        }

        /// <summary>
        /// Returns the word-wrapped height of the label's text at the given width. An empty or null
        /// label returns 0, which removes the row from the card.
        /// </summary>
        private static int MeasureLabelHeight(Label label, int width)
        {
            if (label == null || string.IsNullOrEmpty(label.Text)) return 0;
            using (var graphics = label.CreateGraphics())
            {
                var size = TextRenderer.MeasureText(graphics, label.Text, label.Font, new Size(width, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                return size.Height;
            }
        }

        /// <summary>
        /// Builds the caption shown for a contact link, such as the channel name, a colon and the
        /// link label. A null link gives an empty string, which the layout code treats as a hidden
        /// row.
        /// </summary>
        internal static string ContactCaption(string channel, SupportContactLink link)
        {
            return link == null ? string.Empty : channel + ": " + link.Label;
        }

        private LinkText NewContactLink(ContentAlignment align, Color back, Func<SupportContactLink> pick)
        {
            var link = new LinkText { TextAlign = align, BackColor = back, AutoEllipsis = true, Visible = false };
            // pick is called at click time, so the click opens whatever contact is current, even
            // after ApplyContacts swapped _contacts.
            link.Click += delegate { OpenContact(pick()); };
            return link;
        }

        /// <summary>
        /// Builds the strip offered to signed-out users. It shows a lead label followed by the
        /// contact links and lays itself out again on every resize.
        /// </summary>
        private Control BuildContactsStrip()
        {
            _contactsStrip = new BufferedPanel { Dock = DockStyle.Top, Height = ContactsRowHeight, BackColor = Brand.Bg, Visible = false };
            _stripLead = new Label { Text = "Без входа можно написать нам:", AutoSize = true, Font = Brand.FontSmall,
                ForeColor = Brand.TextMuted, BackColor = Brand.Bg, UseMnemonic = false, Location = new Point(0, 4) };
            _contactsStrip.Controls.Add(_stripLead);
            _stripTelegram = NewContactLink(ContentAlignment.MiddleLeft, Brand.Bg, () => _contacts == null ? null : _contacts.Telegram);
            _contactsStrip.Controls.Add(_stripTelegram);
            _stripEmail = NewContactLink(ContentAlignment.MiddleLeft, Brand.Bg, () => _contacts == null ? null : _contacts.Email);
            _contactsStrip.Controls.Add(_stripEmail);
            _contactsStrip.Resize += delegate { LayoutContactsStrip(); };
            return _contactsStrip;
        }

        /// <summary>
        /// Places the lead label and the non-empty links on one row, or puts the links on a second
        /// row when they do not fit. Example: width 400, lead 190, links 120 and 150 with a
        /// 10-pixel gap make 190+10+280 = 480 &gt; 400. The strip becomes two rows high and the
        /// links start at x=0 on the second row.
        /// </summary>
        private void LayoutContactsStrip()
        {
            if (_contactsStrip == null || _contactsStrip.Width <= 0) return;
            int gap = S(10);
            int rowH = S(ContactsRowHeight);
            int width = _contactsStrip.ClientSize.Width;
            var visibleLinks = new List<LinkText>();
            int linksWidth = 0;
            foreach (var link in new[] { _stripTelegram, _stripEmail })
            {
                if (string.IsNullOrEmpty(link.Text)) continue;
                linksWidth += (visibleLinks.Count > 0 ? gap : 0) + ContactLinkWidth(link);
                visibleLinks.Add(link);
            }
            int leadW = _stripLead.PreferredWidth;
            bool stacked = visibleLinks.Count > 0 && leadW + gap + linksWidth > width;
            int rows = stacked ? rowH * 2 : rowH;
            // Changing Height raises Resize, which calls this method again; the equality check
            // makes that second pass leave the height alone.
            if (_contactsStrip.Height != rows) _contactsStrip.Height = rows;
            _stripLead.Location = new Point(0, Math.Max(0, (rowH - _stripLead.PreferredHeight) / 2));
            int x = stacked ? 0 : leadW + gap;
            int y = stacked ? rowH : 0;
            foreach (var link in visibleLinks)
            {
                // Each link is clipped to the width left on its row but keeps at least S(40);
                // AutoEllipsis shortens its caption.
                int w = Math.Min(ContactLinkWidth(link), Math.Max(S(40), width - x));
                link.SetBounds(x, y, w, rowH);
                x += w + gap;
            }
        }

        private int ContactLinkWidth(LinkText link)
        {
            return TextWidth(link.Text, Brand.FontSmall) + S(4);
        }

        /// <summary>
        /// Gives the ETA label whatever composer width the right-aligned hint leaves free, but
        /// never less than S(120).
        /// </summary>
        private void FitEtaWidth(Label hint)
        {
            if (_eta == null || _composer == null || hint == null) return;
            int free = _composer.ClientSize.Width - TextWidth(hint.Text, hint.Font) - S(16);
            _eta.Width = Math.Max(S(120), free);
        }

        /// <summary>
        /// A missing or unreadable cache yields null, which leaves the contact links hidden until a
        /// refresh succeeds.
        /// </summary>
        private static SupportContacts LoadCachedContacts()
        {
            try { return SupportContacts.Parse(AppSettings.SupportContactsCache); }
            catch (Exception) { return null; }
        }

        /// <summary>Тихое обновление контактов раз в 10 минут; демо-режим не трогается.</summary>
        private void StartContactsRefresh()
        {
            // Demo windows never touch the network or the cache.
            if (_demo) return;
            long now = DateTime.UtcNow.Ticks;
            // Skips the fetch if one started less than 10 minutes ago. The timestamp is stored
            // before the request, so a failed fetch also waits the full interval.
            if (now - Interlocked.Read(ref _contactsFetchedTicks) < TimeSpan.FromMinutes(ContactsRefreshMinutes).Ticks) return;
            Interlocked.Exchange(ref _contactsFetchedTicks, now);
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                string json = new SupportContactsApi("https://api.helpdesk.example", AppSettings.AppTag, 10000).Fetch(out error);
                // Parsing and the error log run on the pool thread; only the final apply is
                // marshalled to the UI.
                SupportContacts fresh = SupportContacts.Parse(json);
                if (fresh == null) { AppLog.Write("support_contacts_fail " + (error ?? "empty")); return; }
                // The raw response is cached so the next window's LoadCachedContacts can show
                // contacts without waiting for the network.
                try { AppSettings.SupportContactsCache = json; }
                catch (Exception ex) { AppLog.Write("support_contacts_save_fail " + ex.GetType().Name); }
                OnUi(delegate { ApplyContacts(fresh); });
            });
        }

        /// <summary>
        /// Updates every place the contacts appear: the ETA line, the closed card and the contacts
        /// strip.
        /// </summary>
        private void ApplyContacts(SupportContacts contacts)
        {
            _contacts = contacts;
            if (_eta != null) _eta.Text = SupportContacts.StatusLine(_contacts, DefaultEta);
            ApplyClosedLayout();
            UpdateNotice();
        }

        private void OpenContact(SupportContactLink link)
        {
            // Only URLs accepted by IsOpenableSupportUrl are handed to the shell, and demo windows
            // never open anything.
            if (link == null || !SupportContacts.IsOpenableSupportUrl(link.Url)) return;
            if (_demo) return;
            try { System.Diagnostics.Process.Start(link.Url); }
            catch (Exception ex) { AppLog.Write("support_contact_open_fail " + ex.GetType().Name); }
        }

        /// <summary>
        /// Shared by the contacts strip and the closed card. It fills both captions from the
        /// current contacts and hides a link whose contact is missing.
        /// </summary>
        private void ApplyContactLinks(LinkText telegram, LinkText email)
        {
            SupportContactLink tg = _contacts == null ? null : _contacts.Telegram;
            SupportContactLink mail = _contacts == null ? null : _contacts.Email;
            telegram.Text = ContactCaption("Telegram", tg);
            telegram.Visible = tg != null;
            email.Text = ContactCaption("Почта", mail);
            email.Visible = mail != null;
        }

        private void UpdateContactsStrip()
        {
            if (_contactsStrip == null) return;
            ApplyContactLinks(_stripTelegram, _stripEmail);
            // The strip appears only while support is open, contacts have at least one link, and
            // the notice is exactly the signed-out text.
            bool wanted = !SupportBlocked && _contacts != null && _contacts.HasLinks
                && string.Equals(_customNotice, SignedOutText, StringComparison.Ordinal);
            _contactsStrip.Visible = wanted;
            if (wanted) LayoutContactsStrip();
        }

        /// <summary>
        /// In the input card, the right-docked controls are added so that the send button ends up
        /// at the far right, followed inward by a 10-pixel gap, the clip button and an 8-pixel gap,
        /// with the text box filling the rest. The chips strip docks above the card only while
        /// files are pending.
        /// </summary>
        private Control BuildComposer()
        {
            var composer = new BufferedPanel { Dock = DockStyle.Bottom, Height = ComposerBaseHeight,
                BackColor = Brand.Bg, Padding = new Padding(0, 10, 0, 0) };
            _composer = composer;

            _inputCard = new Card { Dock = DockStyle.Fill, InnerPad = 10 };
            composer.Controls.Add(_inputCard);

            var hint = new Label { Text = "Enter — отправить, Shift+Enter — новая строка", Dock = DockStyle.Bottom, Height = 18,
                Font = Brand.FontCaption, ForeColor = Brand.TextSubtle, BackColor = Brand.Bg,
                TextAlign = ContentAlignment.MiddleRight, UseMnemonic = false };
            composer.Controls.Add(hint);
            // Anchored to the bottom left of the composer on the same row as the right-aligned
            // hint. It is brought to the front so it draws over the hint label's empty left part.
            _eta = new Label { Text = SupportContacts.StatusLine(_contacts, DefaultEta), AutoSize = false,
                AutoEllipsis = true, Bounds = new Rectangle(0, composer.Height - 18, 260, 18),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Font = Brand.FontCaption, ForeColor = Brand.TextSubtle,
                BackColor = Brand.Bg, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
            composer.Controls.Add(_eta);
            _eta.BringToFront();
            composer.Resize += delegate { FitEtaWidth(hint); };

            // Placed over the text box's top-left corner. The TextChanged handler hides it
            // whenever the box holds text.
            _placeholder = new Label { Text = "Сообщение…", AutoSize = false,
                Bounds = new Rectangle(_inputCard.Padding.Left + 1, _inputCard.Padding.Top + 1, 220, 18),
                Font = Brand.FontBody, ForeColor = Brand.TextFaint, BackColor = Brand.Surface, TextAlign = ContentAlignment.MiddleLeft,
                UseMnemonic = false };
            _placeholder.Click += delegate { _input.Focus(); };
            _inputCard.Controls.Add(_placeholder);

            _input = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true,
                ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None, BackColor = Brand.Surface,
                ForeColor = Brand.Text, Font = Brand.FontBody, MaxLength = 2000 };
            _input.KeyDown += OnInputKeyDown;
            _input.TextChanged += delegate { _placeholder.Visible = _input.TextLength == 0; UpdateSendButton(); };
            _input.Enter += delegate { SetInputFocused(true); };
            _input.Leave += delegate { SetInputFocused(false); };
            _inputCard.Controls.Add(_input);

            Panel cardPad = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Brand.Surface };
            _inputCard.Controls.Add(cardPad);
            _attachButton = new ClipButton { Dock = DockStyle.Right, Width = ChipsHeight, BackColor = Brand.Surface };
            _attachButton.Click += delegate { PickAttachments(); };
            _inputCard.Controls.Add(_attachButton);
            Panel attachPad = new Panel { Dock = DockStyle.Right, Width = 10, BackColor = Brand.Surface };
            _inputCard.Controls.Add(attachPad);

            _sendButton = new FlatButton { Dock = DockStyle.Right, Width = 112, Text = "Отправить",
                Kind = FlatButtonKind.Primary, BackColor = Brand.Surface };
            _sendButton.Click += delegate { Send(_input.Text); };
            _inputCard.Controls.Add(_sendButton);

            _chips = new AttachmentStrip { Dock = DockStyle.Top, Height = ChipsHeight, Visible = false };
            _chips.RemoveRequested += RemovePendingFile;
            composer.Controls.Add(_chips);

            return composer;
        }

        private void PickAttachments()
        {
            // Opens nothing while a send is running or once the attachment cap is reached.
            if (_sending || !AttachmentPolicy.CanAddMore(_pendingFiles.Count)) return;
            using (var dialog = new OpenFileDialog
            {
                Title = "Приложить фото",
                Filter = "Изображения (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
                Multiselect = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                AddPendingFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Adds the picked files one by one. Duplicates are skipped silently, and hitting the cap
        /// stops the loop. The notice ends up holding the message of the last rejected file or the
        /// cap message; if nothing was rejected it is set to null, which clears an earlier notice.
        /// </summary>
        private void AddPendingFiles(string[] paths)
        {
            string firstError = null;
            for (int i = 0; paths != null && i < paths.Length; i++)
            {
                if (!AttachmentPolicy.CanAddMore(_pendingFiles.Count))
                {
                    firstError = "К одному сообщению можно приложить не больше трёх фото";
                    break;
                }
                if (_pendingFiles.Contains(paths[i])) continue;
                AttachmentCheck probe = CheckFile(paths[i]);
                if (probe == null) firstError = "Не удалось прочитать файл — выберите другой";
                else if (!probe.Ok) firstError = probe.Error;
                else _pendingFiles.Add(paths[i]);
            }
            _customNotice = firstError;
            UpdateNotice();
            UpdateChips();
            UpdateSendButton();
        }

        /// <summary>
        /// Ignores indexes outside the list. Removing a chip also clears any attachment error
        /// notice.
        /// </summary>
        private void RemovePendingFile(int index)
        {
            if (index < 0 || index >= _pendingFiles.Count) return;
            _pendingFiles.RemoveAt(index);
            _customNotice = null;
            UpdateNotice();
            UpdateChips();
            UpdateSendButton();
        }

        /// <summary>
        /// The loop keeps reading because Stream.Read may return fewer bytes than asked for. A file
        /// shorter than 12 bytes is trimmed so the policy sees only real bytes. Any I/O error
        /// returns null, which AddPendingFiles reports as an unreadable file. SendWorker reads the
        /// whole file and checks it again at send time.
        /// </summary>
        private static AttachmentCheck CheckFile(string path)
        {
            try
            {
                var info = new System.IO.FileInfo(path);
                // Diagnostic photos can be large; the decisive signature is in the first small bytes.
                // A UI file picker must not allocate tens of MB merely to validate the same identity.
                byte[] head = new byte[12];
                int count = 0;
                using (var stream = info.OpenRead())
                {
                    int read;
                    while (count < head.Length && (read = stream.Read(head, count, head.Length - count)) > 0)
                        count += read;
                }
                if (count < head.Length)
                {
                    byte[] trimmed = new byte[count];
                    Array.Copy(head, trimmed, count);
                    head = trimmed;
                }
                return AttachmentPolicy.Check(head, info.Length);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The composer height changes only when the strip's visibility flips, not on every change
        /// to the file list.
        /// </summary>
        private void UpdateChips()
        {
            _chips.SetFiles(_pendingFiles);
            bool visible = _pendingFiles.Count > 0;
            if (_chips.Visible != visible)
            {
                _chips.Visible = visible;
                _composer.Height = S(ComposerBaseHeight) + (visible ? S(ChipsHeight) : 0);
            }
        }

        private void SetInputFocused(bool focused)
        {
            // Highlights the input card's border while the text box has focus.
            _inputCard.BorderColor = focused ? Brand.Accent : Brand.Border;
            _inputCard.Invalidate();
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            // Shift+Enter пробрасывается в TextBox и вставляет перевод строки; одиночный Enter отправляет.
            if (e.Shift) return;
            // Suppressing the key press keeps the text box from inserting a newline for the Enter
            // that sends.
            e.SuppressKeyPress = true;
            e.Handled = true;
            Send(_input.Text);
        }

        /// <summary>
        /// Whitespace-only text with no files does nothing. The file list is copied before it is
        /// cleared, so the worker owns its own list. Input and chips are cleared at once; if the
        /// send fails, the text and files come back only through _failed and its retry.
        /// </summary>
        private void Send(string raw)
        {
            string text = (raw ?? string.Empty).Trim();
            if ((text.Length == 0 && _pendingFiles.Count == 0) || _sending) return;
            if (text.Length > 2000) text = text.Substring(0, 2000);
            var files = new List<string>(_pendingFiles);
            _input.Clear();
            _pendingFiles.Clear();
            UpdateChips();
            StartSend(text, files, null);
        }

        /// <summary>Фоновая отправка: загрузка фото и сообщения — общие для первой попытки и повтора.
        /// Пустой токен после выхода из аккаунта не мешает попытке: получаем свежий и отправляем одним
        /// движением — пользователю не нужно повторно нажимать.</summary>
        private void StartSend(string text, List<string> files, ChatActionReport report)
        {
            _failed = null;
            _customNotice = null;
            _sending = true;
            UpdateNotice();
            UpdateSendButton();
            // With _failed just cleared, this redraw removes any earlier failed bubble.
            RefreshFeed(toBottom: true);
            if (_demo)
            {
                // Demo sends only flip the button state and never reach the network.
                _sending = false;
                UpdateSendButton();
                return;
            }
            // The token is captured on the UI thread, and the worker uses only this copy.
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate { SendWorker(token, text, files, report); });
        }

        /// <summary>
        /// Runs on a pool thread in a fixed order: get a token if it is missing, read and check
        /// each file, upload each file, then send the text with the uploaded ids and the optional
        /// action report. Every failure goes back to the UI with the original text, files and
        /// report so the user can retry.
        /// </summary>
        private void SendWorker(string token, string text, List<string> files, ChatActionReport report)
        {
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    if (_acquireToken == null) { OnUi(delegate { OnSendFailed(text, files, report, false, null); }); return; }
                    token = _acquireToken();
                    if (string.IsNullOrEmpty(token)) { OnUi(delegate { OnSendFailed(text, files, report, false, null); }); return; }
                    // The new token is stored, shown and used to start polling on the UI thread,
                    // while this worker carries on with its local copy.
                    OnUi(delegate { _clientToken = token; UpdateNotice(); StartPolling(); });
                }
                var ids = new List<string>();
                var uploaded = new List<ChatAttachment>();
                for (int i = 0; i < files.Count; i++)
                {
                    byte[] bytes;
                    try { bytes = System.IO.File.ReadAllBytes(files[i]); }
                    catch (Exception) { OnUi(delegate { OnSendFailed(text, files, report, false, "Не удалось прочитать файл — выберите фото заново"); }); return; }
                    // The file is checked again in full because it may have changed since it was
                    // picked.
                    AttachmentCheck check = AttachmentPolicy.Check(bytes);
                    if (!check.Ok) { string reason = check.Error; OnUi(delegate { OnSendFailed(text, files, report, false, reason); }); return; }
                    ChatAttachment info = _chat.UploadAttachment(token, bytes);
                    uploaded.Add(info);
                    ids.Add(info.Id);
                    // The uploaded bytes are seeded into the loader, so the user's own photo shows
                    // without downloading it again.
                    if (_loader != null) _loader.Seed(info.Id, bytes);
                }
                SentMessage sent = _chat.SendMessage(token, text, ids, report);
                OnUi(delegate { OnSent(sent, text, uploaded); });
            }
            catch (Exception ex)
            {
                if (files.Count > 0 && IsAttachmentsUnavailable(ex))
                {
                    // Сервер на старом билде: снимки бы ушли, а реплика — уже без них. Не отправляем вовсе.
                    OnUi(delegate { OnSendFailed(text, files, report, network: false, reason: AttachmentsUnavailableText); });
                    return;
                }
                // Anything other than an ApiException, status 0 and any 5xx status count as
                // network trouble. They show the offline notice instead of a specific reason.
                bool network = IsNetworkFailure(ex);
                string reason = null;
                var api = ex as Cydatra.Core.ApiException;
                if (!network && api != null && string.Equals(api.Code, "support_disabled", StringComparison.Ordinal))
                {
                    // LastGate is read right after the failed call, so the closed state the server
                    // reported is applied together with the failure.
                    SupportGate gate = _chat.LastGate;
                    OnUi(delegate { ApplySupportGate(gate); OnSendFailed(text, files, report, network: false, reason: SupportClosedText()); });
                    return;
                }
                // A 413 response is turned into a message that the photo is too large.
                if (!network && api != null && api.StatusCode == 413) reason = "Фото больше 8 МБ — уменьшите его или выберите другое";
                // An auth_required code sets the notice to the signed-out text, which also brings
                // up the contacts strip.
                if (!network && api != null && string.Equals(api.Code, "auth_required", StringComparison.Ordinal)) reason = SignedOutText;
                OnUi(delegate { OnSendFailed(text, files, report, network, reason); });
            }
        }

        /// <summary>Сервер без /chat/attachment (старый билд) отвечает 404 или 405.</summary>
        private static bool IsAttachmentsUnavailable(Exception ex)
        {
            var api = ex as Cydatra.Core.ApiException;
            return api != null && (api.StatusCode == 404 || api.StatusCode == 405);
        }

        /// <summary>
        /// Uses the server's id and timestamp when they are valid; otherwise it uses a countdown
        /// local id and the current UTC time. When the server later returns the message with the
        /// same id, Add drops the duplicate.
        /// </summary>
        private void OnSent(SentMessage sent, string text, List<ChatAttachment> attachments)
        {
            _sending = false;
            _offline = false;
            _customNotice = null;
            // An empty attachment list is stored as null.
            Add(new ChatMessage { Id = sent != null && sent.Id > 0 ? sent.Id : NextLocalId(), Author = "user", Text = text,
                TsUtc = sent != null && sent.TsUtc > DateTime.MinValue ? sent.TsUtc : DateTime.UtcNow,
                Attachments = attachments != null && attachments.Count > 0 ? attachments : null });
            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(toBottom: true);
            _input.Focus();
        }

        /// <summary>
        /// A network failure only sets _offline. Otherwise a non-empty reason becomes the notice,
        /// and a null reason leaves the failed bubble without any notice text.
        /// </summary>
        private void OnSendFailed(string text, List<string> files, ChatActionReport report, bool network, string reason)
        {
            _sending = false;
            _failed = new FailedMessage { Text = text, Files = files, Report = report };
            if (network) _offline = true;
            else if (!string.IsNullOrEmpty(reason)) _customNotice = reason;
            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(toBottom: true);
        }

        /// <summary>Повтор той же реплики: текст и фотографии лежат в _failed.</summary>
        private void RetryFailed()
        {
            // _failed is cleared before the retry, so a second click during the retry finds
            // nothing to resend.
            if (_sending) return;
            FailedMessage failed = _failed;
            if (failed == null) return;
            _failed = null;
            StartSend(failed.Text ?? string.Empty, failed.Files ?? new List<string>(), failed.Report);
        }

        /// <summary>
        /// Decides how an action button looks. The action in flight is Busy; then the result the
        /// server sent wins over the locally remembered one. With no known result the button is
        /// Ready only when no other action is running, no send is pending and support is open.
        /// </summary>
        private ChatActionState StateOf(ChatAction action)
        {
            if (action == null) return ChatActionState.Disabled;
            if (string.Equals(_actionBusyId, action.Id, StringComparison.Ordinal)) return ChatActionState.Busy;
            ChatActionResult known = action.Done;
            if (known == ChatActionResult.None) known = _actionMemory.Lookup(action.Id);
            switch (known)
            {
                case ChatActionResult.Done: return ChatActionState.Done;
                case ChatActionResult.Unavailable: return ChatActionState.Unavailable;
                case ChatActionResult.Failed: return ChatActionState.Failed;
                default:
                    return _actionBusyId == null && !_sending && !SupportBlocked ? ChatActionState.Ready : ChatActionState.Disabled;
            }
        }

        /// <summary>
        /// Only Ready actions react. Without a host handler the action is remembered as done and
        /// only a local note is added. With a handler, the action is marked busy until Complete
        /// runs, and Complete may come from any thread because it goes through OnUi.
        /// </summary>
        private void OnActionClicked(ChatAction action)
        {
            if (action == null || StateOf(action) != ChatActionState.Ready) return;
            if (ActionHandler == null)
            {
                _actionMemory.Remember(action.Id, ChatActionResult.Done);
                AddLocalNote(ChatActions.DoneText(action.Kind));
                RefreshFeed(toBottom: true);
                return;
            }
            _actionBusyId = action.Id;
            RefreshFeed(toBottom: false);
            ChatAction captured = action;
            ActionHandler(new ChatActionRequest
            {
                Id = action.Id,
                Kind = action.Kind,
                Complete = delegate(ChatActionOutcome outcome)
                {
                    OnUi(delegate { OnActionCompleted(captured, outcome); });
                }
            });
        }

        /// <summary>
        /// A null outcome is treated as a failure. The result is remembered, an optional note is
        /// added, and the outcome is sent to support as a message carrying a ChatActionReport. Its
        /// text may be empty, because StartSend does not require text.
        /// </summary>
        private void OnActionCompleted(ChatAction action, ChatActionOutcome outcome)
        {
            if (outcome == null) outcome = ChatActionOutcome.Failed(action.Kind, "reconnect_failed", null);
            // The busy marker is cleared only if it still points at this action.
            if (string.Equals(_actionBusyId, action.Id, StringComparison.Ordinal)) _actionBusyId = null;
            RememberActionResult(action.Id, outcome.Result);
            if (!string.IsNullOrEmpty(outcome.Note)) AddLocalNote(outcome.Note);
            RefreshFeed(toBottom: true);
            var report = new ChatActionReport { Id = action.Id, Kind = action.Kind, Result = outcome.Result, Detail = outcome.Detail ?? string.Empty };
            StartSend(outcome.Text ?? string.Empty, new List<string>(), report);
        }

        private void RememberActionResult(string id, ChatActionResult result)
        {
            _actionMemory.Remember(id, result);
            if (_demo) return;
            // A save failure is only logged; the result stays in memory for this window.
            try { AppSettings.ChatActionsDone = _actionMemory.Serialize(); }
            catch (Exception ex) { AppLog.Write("chat_action_memory_save_fail " + ex.GetType().Name); }
        }

        private void AddLocalNote(string text)
        {
            // Local notes use author "note" and a countdown local id, and are never sent to the
            // server.
            Add(new ChatMessage { Id = NextLocalId(), Author = "note", Text = text ?? string.Empty, TsUtc = DateTime.UtcNow, LocalNote = true });
        }

        private void StartPolling()
        {
            // At most one timer exists, and polling starts only with a token, so SendWorker starts
            // it after it gets the first token. The first Poll runs at once instead of waiting 4
            // seconds.
            if (_demo || _pollTimer != null || !HasToken) return;
            _pollTimer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
            _pollTimer.Tick += delegate { Poll(); };
            _pollTimer.Start();
            Poll();
        }

        private void StopPolling()
        {
            if (_pollTimer == null) return;
            _pollTimer.Stop();
            _pollTimer.Dispose();
            _pollTimer = null;
        }

        /// <summary>Фоновый запрос хвоста; на каждый цикл — один новый GET, без параллельных дублей.
        /// Прочитанным отмечается только то, что пришло, пока окно поддержки активно.</summary>
        private void Poll()
        {
            // Skips the tick while a fetch is still running, so slow responses never overlap.
            if (_demo || _polling || !HasToken || IsDisposed) return;
            _polling = true;
            string token = _clientToken;
            Form chatWindow = ParentForm;
            // Messages count as read only if the window is visible, not minimized and active. When
            // the chat is hosted inside another form, that parent form is checked instead.
            bool reading = Visible
                && (chatWindow != null
                    ? chatWindow.WindowState != FormWindowState.Minimized && ReferenceEquals(Form.ActiveForm, chatWindow)
                    : WindowState != FormWindowState.Minimized && ReferenceEquals(Form.ActiveForm, this));
            ThreadPool.QueueUserWorkItem(delegate { PollWorker(token, reading); });
        }

        /// <summary>
        /// The gate is applied before the new messages, so a closing gate hides the composer in the
        /// same UI pass. The read ack is sent only after a successful fetch, and the finally block
        /// frees the next poll even when the fetch throws.
        /// </summary>
        private void PollWorker(string token, bool reading)
        {
            try
            {
                List<ChatMessage> fresh = _chat.FetchNew(token);
                SupportGate gate = _chat.LastGate;
                OnUi(delegate { ApplySupportGate(gate); OnFetched(fresh); });
                if (reading) TryAckRead(token);
            }
            catch (Exception)
            {
                OnUi(delegate { OnFetchFailed(); });
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>
        /// Acknowledges up to the last fetched id only when it has grown. A false answer stops all
        /// further acks; exceptions are ignored so the next poll tries again.
        /// </summary>
        private void TryAckRead(string token)
        {
            if (_readAckUnsupported) return;
            long last = _chat.LastFetchedId;
            if (last <= _ackedReadId) return;
            try
            {
                if (_chat.MarkRead(token, last))
                {
                    _ackedReadId = last;
                    AppLog.Write("chat: прочитано до #" + last + " — отмечено на сервере");
                }
                else
                {
                    _readAckUnsupported = true;
                    AppLog.Write("chat: ручки /chat/read на сервере ещё нет — отметку прочтения не шлю");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Counts only messages that Add accepted as new. For example, a poll returning three
        /// messages with one already known adds two. The feed is redrawn when something was added,
        /// when leaving offline, or on the first load, and it jumps to the bottom only when there
        /// is something new.
        /// </summary>
        private void OnFetched(List<ChatMessage> fresh)
        {
            int added = 0;
            if (fresh != null)
                for (int i = 0; i < fresh.Count; i++)
                    if (Add(fresh[i])) added++;
            bool mustRefresh = added > 0 || _offline || !_loadedOnce;
            _offline = false;
            _loadedOnce = true;
            UpdateNotice();
            if (mustRefresh) RefreshFeed(toBottom: added > 0);
        }

        /// <summary>
        /// Only the first failure in a row redraws; later failures while offline change nothing.
        /// </summary>
        private void OnFetchFailed()
        {
            if (_offline) return;
            _offline = true;
            UpdateNotice();
            RefreshFeed(toBottom: false);
        }

        /// <summary>true — реплика новая; лента держится отсортированной по id.</summary>
        private bool Add(ChatMessage message)
        {
            // The HashSet check rejects null messages and ids already shown. Sorting after each
            // insert keeps the list ordered, with local ids near long.MaxValue at the end.
            if (message == null || !_knownIds.Add(message.Id)) return false;
            _messages.Add(message);
            _messages.Sort(CompareById);
            return true;
        }

        private static int CompareById(ChatMessage a, ChatMessage b)
        {
            return a.Id.CompareTo(b.Id);
        }

        private long NextLocalId()
        {
            return _localIdSeed--;
        }

        private string _actionBusyId;
        private readonly System.Func<string> _acquireToken;

        private bool HasToken { get { return !string.IsNullOrEmpty(_clientToken); } }

        /// <summary>
        /// The send button needs non-whitespace text or a file; the attach button needs room under
        /// the cap. A closed gate makes the input read-only and changes its placeholder text.
        /// </summary>
        private void UpdateSendButton()
        {
            bool blocked = SupportBlocked;
            _sendButton.Enabled = !blocked && !_sending && (_input.Text.Trim().Length > 0 || _pendingFiles.Count > 0);
            _attachButton.Enabled = !blocked && !_sending && AttachmentPolicy.CanAddMore(_pendingFiles.Count);
            _input.ReadOnly = blocked;
            _placeholder.Text = blocked ? "Приём сообщений закрыт" : "Сообщение…";
        }

        private SupportGate _gate;

        /// <summary>
        /// Blocked only when a gate has arrived and reports itself blocked; with no gate, support
        /// counts as open.
        /// </summary>
        private bool SupportBlocked { get { return _gate != null && _gate.Blocked; } }

        /// <summary>
        /// Ignores null gates and gates that SupportGate.Differs judges unchanged.
        /// _closedFeedRequested survives only while support stays closed across updates. It is
        /// cleared when the gate opens or goes from open to closed, so each new closure starts on
        /// the card.
        /// </summary>
        public void ApplySupportGate(SupportGate gate)
        {
            if (gate == null || IsDisposed) return;
            if (!SupportGate.Differs(_gate, gate)) return;
            bool wasBlocked = SupportBlocked;
            _gate = gate;
            if (!gate.Blocked || !wasBlocked) _closedFeedRequested = false;
            ApplyClosedLayout();
            UpdateSendButton();
            UpdateNotice();
            if (gate.Blocked) AppLog.Write("support_gate closed rev=" + gate.Rev);
        }

        private void ApplyClosedLayout()
        {
            if (_closedPanel == null) return;
            bool blocked = SupportBlocked;
            // _gate cannot be null here when blocked is true, because SupportBlocked requires it.
            bool showFeed = !blocked || (_closedFeedRequested && _gate.AllowRead);
            _closedTitle.Text = _gate == null || string.IsNullOrEmpty(_gate.Title) ? "Поддержка временно недоступна" : _gate.Title;
            _closedText.Text = _gate == null || string.IsNullOrEmpty(_gate.Message) ? "Приём сообщений закрыт. Загляните позже — мы обязательно ответим." : _gate.Message;
            bool hasUntil = _gate != null && _gate.UntilUtc.HasValue;
            _closedUntil.Visible = hasUntil;
            // The reopening time is shown as local HH:mm, without a date.
            _closedUntil.Text = hasUntil ? "Откроется " + _gate.UntilUtc.Value.ToLocalTime().ToString("HH:mm") : string.Empty;
            ApplyContactLinks(_closedTelegram, _closedEmail);
            _closedShowFeed.Visible = ClosedFeedLinkWanted();

            // There are three layouts: open shows the feed and composer, closed shows the card,
            // and closed with history requested shows the feed without a composer.
            _closedPanel.Visible = blocked && !showFeed;
            _feed.Visible = showFeed;
            _composer.Visible = !blocked;
            if (_closedPanel.Visible) LayoutClosedPanel();
        }

        private bool ClosedFeedLinkWanted()
        {
            // The history link is offered only under a closed gate that allows reading and only
            // when there is something to read.
            return SupportBlocked && !_closedFeedRequested && _gate.AllowRead && _messages.Count > 0;
        }

        /// <summary>
        /// Builds the one-line closed text for the notice strip and send failures. The gate message
        /// takes priority over the reopening time; without either, only the title remains.
        /// </summary>
        private string SupportClosedText()
        {
            string title = _gate == null || string.IsNullOrEmpty(_gate.Title) ? "Поддержка временно недоступна" : _gate.Title;
            if (_gate != null && !string.IsNullOrEmpty(_gate.Message)) return title + " — " + _gate.Message;
            if (_gate != null && _gate.UntilUtc.HasValue) return title + " — до " + _gate.UntilUtc.Value.ToLocalTime().ToString("HH:mm");
            return title;
        }

        private void UpdateNotice()
        {
            UpdateNoticeStrip();
            UpdateContactsStrip();
        }

        private void UpdateNoticeStrip()
        {
            // Under a closed gate the strip shows the closed text only when the feed is visible,
            // because otherwise the card already says it.
            if (SupportBlocked)
            {
                if (_closedFeedRequested) _notice.Show(SupportClosedText(), NoticeTone.Danger);
                else _notice.Visible = false;
                return;
            }
            // Priority order: a custom notice, then the signed-out prompt, then offline, then
            // hidden.
            if (!string.IsNullOrEmpty(_customNotice)) _notice.Show(_customNotice, NoticeTone.Danger);
            else if (!HasToken) _notice.Show("Не получается подключиться? Напишите прямо отсюда", NoticeTone.Accent);
            else if (_offline) _notice.Show("Нет связи с сервером — сообщения догрузятся, когда сеть вернётся", NoticeTone.Danger);
            else _notice.Visible = false;
        }

        /// <summary>
        /// Demo images come first; with no loader, as in demo, unknown ids return null.
        /// </summary>
        private Image ProvideImage(string id)
        {
            Image demo;
            if (_demoImages.TryGetValue(id, out demo)) return demo;
            return _loader == null ? null : _loader.TryGet(id);
        }

        private void OpenAttachment(string id)
        {
            // Nothing opens for an attachment whose image is not available yet.
            Image image = ProvideImage(id);
            if (image == null) return;
            var preview = new ImagePreviewForm(image);
            preview.Show(this);
        }

        private void RefreshFeed(bool toBottom)
        {
            // The position is read before the items are replaced. A user reading at the bottom
            // keeps following new items, while one scrolled up stays put unless toBottom is set.
            bool wasNearBottom = _feed.IsNearBottom;
            // The loading state appears only for a real window with a token that has neither
            // loaded nor failed yet.
            bool loading = !_loadedOnce && !_offline && HasToken && !_demo;
            _feed.SetItems(_messages, _failed == null ? null : _failed.Text ?? string.Empty, _failed == null ? 0 : _failed.PhotoCount,
                loading, StateOf);
            if (toBottom || wasNearBottom) _feed.ScrollToBottom();
        }

        /// <summary>
        /// Posts the action to the UI thread with BeginInvoke. Calls made after the form is
        /// disposed, or before its handle exists, are dropped, and the exceptions BeginInvoke
        /// throws during teardown are swallowed.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private static bool IsNetworkFailure(Exception ex)
        {
            var api = ex as Cydatra.Core.ApiException;
            if (api == null) return true;
            return api.StatusCode == 0 || api.StatusCode >= 500;
        }

        /// <summary>
        /// The work area fit runs first. When an owner exists, the window is then centred on it and
        /// clamped to that screen's work area. Polling and the contacts refresh start here because
        /// OnUi needs a handle.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            WindowFit.FitToWorkArea(this);
            // При показе через Show(owner) окно центрируется по владельцу в пределах его рабочей области.
            Form owner = Owner;
            if (owner != null)
            {
                Rectangle workArea = Screen.FromControl(owner).WorkingArea;
                Location = WindowFit.ClampLocation(new Point(
                    owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2), Size, workArea);
            }
            // This registration is undone in both OnFormClosed and Dispose.
            Application.AddMessageFilter(this);
            StartPolling();
            StartContactsRefresh();
            _input.Focus();
            _input.SelectionStart = _input.TextLength;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs after the first paint, once the feed has its final size.
            _feed.ScrollToBottom();
        }

        /// <summary>
        /// Stops the timer and the message filter when the window closes, so no further polls start
        /// and wheel messages stop being redirected.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopPolling();
            Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Disposal repeats the cleanup from OnFormClosed and also releases the attachment loader
        /// and the demo images.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopPolling();
                Application.RemoveMessageFilter(this);
                if (_loader != null) { _loader.Dispose(); _loader = null; }
                foreach (Image image in _demoImages.Values) image.Dispose();
                _demoImages.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Escape closes the window; KeyPreview set in Build delivers the key here from child
        /// controls.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        }

        /// <summary>
        /// Windows sends wheel messages to the focused control. This filter hands them to the feed
        /// whenever the cursor is over it, so the feed scrolls even while the text box has focus.
        /// The signed delta comes from the high word of WParam, for example 120 or -120 per notch.
        /// The message is consumed only when ScrollByWheel reports it handled the scroll.
        /// </summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            if (m.Msg != WmMouseWheel || _feed == null || _feed.IsDisposed || !_feed.IsHandleCreated || !Visible) return false;
            Point screen = Control.MousePosition;
            Point local = _feed.PointToClient(screen);
            if (!_feed.ClientRectangle.Contains(local)) return false;
            short delta = (short)(((long)m.WParam) >> 16);
            return _feed.ScrollByWheel(delta);
        }

        /// <summary>
        /// Lets the borderless window be resized. After default processing, a client-area hit
        /// within ResizeBorder pixels of an edge becomes the matching edge or corner code. Corners
        /// are tested first. For example, at client 700x640 the point (2, 300) is only left, giving
        /// HtLeft, and (698, 638) is bottom-right.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (!TopLevel || m.Msg != WmNcHitTest || m.Result != (IntPtr)HtClient) return;

            long raw = m.LParam.ToInt64();
            // LParam carries signed 16-bit screen coordinates, so negative values on monitors left
            // of or above the primary one come through correctly.
            var screen = new Point((int)(short)(raw & 0xffff), (int)(short)((raw >> 16) & 0xffff));
            Point client = PointToClient(screen);
            bool left = client.X <= ResizeBorder;
            bool right = client.X >= ClientSize.Width - ResizeBorder;
            bool top = client.Y <= ResizeBorder;
            bool bottom = client.Y >= ClientSize.Height - ResizeBorder;
            if (top && left) { m.Result = (IntPtr)HtTopLeft; return; }
            if (top && right) { m.Result = (IntPtr)HtTopRight; return; }
            if (bottom && left) { m.Result = (IntPtr)HtBottomLeft; return; }
            if (bottom && right) { m.Result = (IntPtr)HtBottomRight; return; }
            if (left) { m.Result = (IntPtr)HtLeft; return; }
            if (right) { m.Result = (IntPtr)HtRight; return; }
            if (top) { m.Result = (IntPtr)HtTop; return; }
            if (bottom) { m.Result = (IntPtr)HtBottom; return; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel) return;
            // Draws the one-pixel frame inside the padding that Build reserved; skipped when the
            // form is hosted as a child.
            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35d)))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Scales only once a handle exists; before that the design value is returned unchanged.
        /// </summary>
        private int S(int value) { return IsHandleCreated ? Dpi.Scale(this, value) : value; }

        /// <summary>Желанный размер окна, вписанный в рабочую область экрана.</summary>
        private static Size FitToScreen()
        {
            // Converts the current screen's work area to design units with the system factor, then
            // fits the preferred size inside it.
            float factor = WindowFit.SystemFactor();
            Size outer = WindowFit.DesignerWorkArea(WindowFit.WorkArea(null), factor);
            return WindowFit.Fit(new Size(PreferredWidth, PreferredHeight), outer, 60);
        }

        /// <summary>
        /// Measures a single line without prefix handling or padding, matching the NoPrefix and
        /// UseMnemonic settings of the labels it sizes.
        /// </summary>
        private static int TextWidth(string text, Font font)
        {
            Size proposed = new Size(int.MaxValue, int.MaxValue);
            return TextRenderer.MeasureText(text, font, proposed,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>Состояния витрины чата; в демо ничего не сохраняется и сеть не трогается.</summary>
        private void ApplyDemoState(string state)
        {
            // The closed state first builds the default conversation through a recursive call with
            // an empty string, then applies a blocked gate that reopens in three hours.
            if (string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDemoState(string.Empty);
                var gate = new SupportGate { Enabled = false, Title = "Поддержка сейчас не отвечает", Message = "Профилактика до 12:00 МСК. Напишите позже — все сообщения прочитаем." };
                gate.UntilUtc = DateTime.UtcNow.AddHours(3);
                gate.Rev = 3;
                ApplySupportGate(gate);
                return;
            }
            if (string.Equals(state, "signedout", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDemoState(string.Empty);
                _clientToken = null;
                // The signed-out state reuses the failure path, so the failed bubble, the
                // signed-out notice and the contacts strip all appear together.
                OnSendFailed("Не могу войти, пароль не помню", new List<string>(), null, network: false, reason: SignedOutText);
                return;
            }
            if (string.Equals(state, "loading", StringComparison.OrdinalIgnoreCase))
            {
                _loadedOnce = false;
                // The loading state calls SetItems directly because RefreshFeed never reports
                // loading in demo mode.
                _feed.SetItems(_messages, null, 0, true, StateOf);
                return;
            }
            if (string.Equals(state, "actions", StringComparison.OrdinalIgnoreCase))
            {
                // Starts from the default conversation, then adds support messages with action
                // buttons whose results are preset, a local note and a user reply.
                ApplyDemoState(string.Empty);
                DateTime baseUtc = DateTime.UtcNow.AddMinutes(-3);
                Add(new ChatMessage { Id = 9, Author = "support", Text = "Переключите программу на весь трафик — кнопкой ниже. Если не выйдет, отправьте логи, посмотрим вместе.", TsUtc = DateTime.SpecifyKind(baseUtc, DateTimeKind.Utc),
                    Actions = new List<ChatAction> { new ChatAction { Id = "ca_demo_full", Kind = ChatActionKind.FullTunnel, Label = "Весь трафик" }, new ChatAction { Id = "ca_demo_browser", Kind = ChatActionKind.BrowserMode, Label = "Только браузер" }, new ChatAction { Id = "ca_demo_logs", Kind = ChatActionKind.SendLogs, Label = "Отправить логи", Done = ChatActionResult.Done } } });
                Add(new ChatMessage { Id = 10, Author = "support", Text = "И ещё раз, пожалуйста.", TsUtc = DateTime.SpecifyKind(baseUtc.AddMinutes(1), DateTimeKind.Utc),
                    Actions = new List<ChatAction> { new ChatAction { Id = "ca_demo_full2", Kind = ChatActionKind.FullTunnel, Label = "Весь трафик", Done = ChatActionResult.Unavailable } } });
                AddLocalNote(TunnelSessionBlock.HonestText("0x0000048c,0"));
                Add(new ChatMessage { Id = 11, Author = "user", Text = ChatActions.UnavailableText(ChatActionKind.FullTunnel, TunnelSessionBlock.ShortText("0x0000048c,0")), TsUtc = DateTime.SpecifyKind(baseUtc.AddMinutes(2), DateTimeKind.Utc) });
                _input.Text = string.Empty;
                UpdateNotice();
                UpdateSendButton();
                RefreshFeed(toBottom: true);
                return;
            }
            if (string.Equals(state, "empty", StringComparison.OrdinalIgnoreCase))
            {
                _loadedOnce = true;
                RefreshFeed(toBottom: true);
                return;
            }

            // Default demo conversation, also used by the other states. Messages from yesterday
            // and from a few minutes ago show the feed's date grouping across two days.
            _loadedOnce = true;
            DateTime day = DateTime.UtcNow.Date.AddDays(-1);
            DateTime t = day.AddHours(16);
            DemoMessage(1, "user", "Здравствуйте! На Windows 7 не подключается — пишет «Ошибка подключения».", t);
            DemoMessage(2, "support", "Здравствуйте! Давайте посмотрим. Откройте, пожалуйста, журнал (кнопка «Журнал» в главном окне) и пришлите последние строки — там видно, на каком шаге обрывается соединение.", t.AddMinutes(6));
            DemoMessage(3, "support", "Заодно проверьте, что антивирус не блокирует cydatra-core7.exe.", t.AddMinutes(7));
            DateTime now = DateTime.UtcNow;
            DateTime now2 = now.AddMinutes(-24);
            DemoMessage(4, "user", "Отправил файл на почту.", now2);
            DemoMessage(5, "user", "Антивирус действительно ругался, добавил в исключения.", now2.AddMinutes(1));
            _demoImages["att_demo_ready"] = CreateDemoPhoto();
            // This attachment's id has an image in _demoImages, so ProvideImage returns the drawn
            // photo for it.
            Add(new ChatMessage { Id = 6, Author = "user", Text = "Вот как выглядит ошибка:", TsUtc = DateTime.SpecifyKind(now2.AddMinutes(3), DateTimeKind.Utc),
                Attachments = new List<ChatAttachment> { new ChatAttachment { Id = "att_demo_ready", Bytes = 204800, Mime = "image/png", Width = PreferredHeight, Height = 360 } } });
            // This attachment has no demo image, and with no loader in demo mode ProvideImage
            // returns null for it.
            Add(new ChatMessage { Id = 7, Author = "support", Text = string.Empty, TsUtc = DateTime.SpecifyKind(now2.AddMinutes(8), DateTimeKind.Utc),
                Attachments = new List<ChatAttachment> { new ChatAttachment { Id = "att_demo_loading", Bytes = 102400, Mime = "image/jpeg" } } });
            DemoMessage(8, "support", "Отлично, вижу подключение с вашего устройства — всё поднялось. Если снова оборвётся, напишите сюда, тред сохраняется.", now2.AddMinutes(9));

            if (string.Equals(state, "offline", StringComparison.OrdinalIgnoreCase))
            {
                _offline = true;
                // The offline state adds a failed message with one photo, so the retry bubble
                // shows a photo count of 1.
                _failed = new FailedMessage { Text = "Спасибо! Ещё вопрос: можно перенести подписку на второй ноутбук?",
                    Files = new List<string> { @"C:\demo\скриншот.png" } };
            }
            else _input.Text = "Спасибо, всё работает";

            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(toBottom: true);
        }

        /// <summary>
        /// Adds a text-only demo message with its timestamp marked as UTC.
        /// </summary>
        private void DemoMessage(long id, string author, string text, DateTime tsUtc)
        {
            Add(new ChatMessage { Id = id, Author = author, Text = text, TsUtc = DateTime.SpecifyKind(tsUtc, DateTimeKind.Utc) });
        }

        /// <summary>Макет уже загруженного фото: карточка окна с ошибкой.</summary>
        private static Image CreateDemoPhoto()
        {
            // Draws a mock window with a red cross badge and grey text bars on a 640x360 bitmap.
            // The caller owns the bitmap; here _demoImages keeps it until Dispose.
            var bitmap = new Bitmap(PreferredHeight, 360);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(235, 237, 244));

                var card = new Rectangle(70, 40, 500, 280);
                using (var back = new SolidBrush(Color.White)) g.FillRectangle(back, card);
                using (var border = new Pen(Color.FromArgb(212, 217, 230))) g.DrawRectangle(border, card);
                using (var bar = new SolidBrush(Color.FromArgb(241, 243, 249)))
                    g.FillRectangle(bar, card.X, card.Y, card.Width, 36);

                using (var badge = new SolidBrush(Color.FromArgb(229, 62, 81)))
                    g.FillEllipse(badge, card.X + 226, card.Y + 70, 48, 48);
                using (var cross = new Pen(Color.White, 5F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.DrawLine(cross, card.X + 240, card.Y + 84, card.X + 260, card.Y + 104);
                    g.DrawLine(cross, card.X + 260, card.Y + 84, card.X + 240, card.Y + 104);
                }
                using (var text = new SolidBrush(Color.FromArgb(222, 226, 238)))
                {
                    g.FillRectangle(text, card.X + 150, card.Y + 140, 200, 12);
                    g.FillRectangle(text, card.X + 120, card.Y + 162, 260, 12);
                    g.FillRectangle(text, card.X + 190, card.Y + 205, 120, 30);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Holds what a retry needs: the text, the picked file paths and the optional action
        /// report. PhotoCount gives the feed the number of photos to show on the failed bubble.
        /// </summary>
        private sealed class FailedMessage
        {
            public string Text;
            public List<string> Files;
            public ChatActionReport Report;
            public int PhotoCount { get { return Files == null ? 0 : Files.Count; } }
        }
    }
}
