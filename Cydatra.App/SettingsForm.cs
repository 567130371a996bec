/*
 * Builds a borderless settings window from a column of cards inside a scroll host. Each card
 * builder lays out its own rows, returns its height, and Build stacks the cards by adding those
 * heights to a running y. Switches, the mode selector and the key box write to AppSettings through
 * ApplySetting, which reverts a switch and shows a footer note when the write throws. Buttons that
 * need the owner (bypass list, logs, updates, exit, server documents, tunnel help) only raise
 * events. _suspendApply stops programmatic control changes from being written back. On closing,
 * the key is saved and, while VpnConnected is set and the mode differs from the one read at
 * construction, the user is asked about reconnecting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;
using Cydatra.Core;

namespace Cydatra.App;

public sealed class SettingsForm : Form
{
    /// <summary>
    /// Layout values are in 96-DPI design pixels; Build places everything with them and then calls
    /// Dpi.ApplyDesignScale once at the end.
    /// </summary>
    private const int WindowWidth = 600;
    private const int Pad = 16;
    private const int CardInset = 22;
    private const int SurfaceInset = 6;
    private const int RowHeight = 42;

    private readonly TelemetryClient _telemetry;
    private ScrollHost _scroll = null!;
    /// <summary>
    /// True only for the CreateForPreview and CreateForTest factories; it turns off setting writes,
    /// tunnel checks and the closing logic.
    /// </summary>
    private readonly bool _preview;

    private SegmentedChoice _modeChoice = null!;
    private Label _modeHint = null!;
    private ToggleSwitch _autoStartToggle = null!;
    private ToggleSwitch _autoConnectToggle = null!;
    private ToggleSwitch _telemetryToggle = null!;
    private ToggleSwitch _promoToggle = null!;
    private TextBox _subUrlBox = null!;
    private Label _footerNote = null!;
    /// <summary>
    /// Set around programmatic changes to controls so their change handlers reach ApplySetting or
    /// RejectUnavailableMode and return without writing or warning.
    /// </summary>
    private bool _suspendApply;
    private Label _subUrlPlaceholder = null!;
    private HeartbeatClient? _pulse;
    /// <summary>
    /// A field initializer, so it runs before the constructor body; OnFormClosing compares it with
    /// the current selection to decide whether to ask about reconnecting.
    /// </summary>
    private readonly ConnectionMode _modeAtOpen = ReadTrafficMode();
    private readonly ContentStore? _content;
    private LegalForm? _legalForm;
    /// <summary>
    /// When true, BuildExtraCard adds one row for each server document slot that has content.
    /// </summary>
    private readonly bool _serverDocRows;
    private LinkText _updateLink = null!;
    private Label _updateHint = null!;

    public const string TrafficSectionTitle = "Что идёт через VPN";

    public event EventHandler? BypassRequested;

    public event EventHandler? LogsRequested;

    public event EventHandler? SendLogRequested;

    public event EventHandler? UpdateCheckRequested;

    /// <summary>
    /// Lets the owner relabel and enable or disable the update row after a check. A null title or
    /// hint shows as empty text.
    /// </summary>
    public void SetUpdateRow(string title, string hint, bool enabled)
    {
        if (_updateLink == null) { return; }
        _updateLink.Text = title ?? string.Empty;
        _updateLink.Enabled = enabled;
        _updateHint.Text = hint ?? string.Empty;
    }

    public event EventHandler? ExitRequested;

    public event EventHandler<ServerDocRowEventArgs>? ServerDocRequested;

    /// <summary>
    /// The public constructors always pass preview = false, so settings are really written.
    /// </summary>
    public SettingsForm(TelemetryClient telemetry, HeartbeatClient? pulse, ContentStore? content)
        : this(telemetry, pulse, content, false, false)
    {
    }

    public SettingsForm(TelemetryClient telemetry, HeartbeatClient? pulse, ContentStore? content,
        bool serverDocRows)
        : this(telemetry, pulse, content, false, serverDocRows)
    {
    }


    /// <summary>
    /// Set by the owner. It is read only in OnFormClosing, to decide whether a mode change needs
    /// the reconnect prompt.
    /// </summary>
    public bool VpnConnected { get; set; }

    /// <summary>
    /// Becomes true only when the user answers Yes in AskAboutReconnect; the owner reads it after
    /// the form closes.
    /// </summary>
    public bool ReconnectRequested { get; private set; }

    /// <summary>
    /// Maps a slot to its link. It is filled only for slots whose document had content, and keys
    /// compare ordinally.
    /// </summary>
    private readonly Dictionary<string, LinkText> _serverDocLinks = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores the dependencies and builds the whole UI synchronously. In preview and test modes
    /// telemetry is null, which _preview keeps from being used.
    /// </summary>
    private SettingsForm(TelemetryClient telemetry, HeartbeatClient? pulse, ContentStore? content,
        bool preview, bool serverDocRows)
    {
        _telemetry = telemetry;
        _pulse = pulse;
        _content = content;
        _preview = preview;
        _serverDocRows = serverDocRows;

        Build();
    }

    internal static SettingsForm CreateForPreview()
    {
        return CreateForPreview(string.Empty);
    }

    /// <summary>
    /// Only the text "docs", after trimming and ignoring case, turns on document rows; " Docs "
    /// gives true, and null or "" gives false.
    /// </summary>
    internal static SettingsForm CreateForPreview(string state)
    {
        bool docRows = string.Equals((state ?? string.Empty).Trim(), "docs", StringComparison.OrdinalIgnoreCase);
        return new SettingsForm(null!, null, null, true, docRows)
        {
        };
    }

    /// <summary>
    /// Uses preview = true, so nothing is written, but document rows come from the given store
    /// instead of the built-in sample envelope.
    /// </summary>
    internal static SettingsForm CreateForTest(ContentStore content, bool serverDocRows)
    {
        return new SettingsForm(null!, null, content, true, serverDocRows);
    }

    /// <summary>
    /// Lists the labels in DocRowSlots order and leaves out slots that got no row because they had
    /// no content.
    /// </summary>
    internal List<string> ServerDocRowLabels
    {
        get
        {
            List<string> labels = [];
            foreach (string slot in MainForm.DocRowSlots)
            {
                if (_serverDocLinks.TryGetValue(slot, out LinkText? row))
                {
                    labels.Add(row.Text);
                }
            }
            return labels;
        }
    }

    /// <summary>
    /// Acts like a click on a document row, but only for slots that actually have one.
    /// </summary>
    internal void PressServerDocRow(string slot)
    {
        if (_serverDocLinks.ContainsKey(slot))
        {
            RaiseServerDoc(slot);
        }
    }

    /// <summary>
    /// Sets up the window, then stacks the cards with a 12-pixel gap. With Padding 1: contentWidth
    /// = 600 - 2 = 598, cardWidth = 598 - 32 = 566, innerWidth = 566 - 44 = 522.
    /// </summary>
    private void Build()
    {
        Text = "Cydatra — настройки";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Brand.Bg;
        Font = Brand.FontBody;
        Padding = new Padding(1);
        KeyPreview = true;

        _scroll = new ScrollHost
        {
            Dock = DockStyle.Fill,
            BackColor = Brand.Bg
        };

        Controls.Add(_scroll);

        Control host = _scroll.Content;

        TitleBar titleBar = new()
        {
            Text = "Настройки",
            ShowMinimize = false
        };
        titleBar.CloseRequested += delegate { Close(); };
        Controls.Add(titleBar);

        int contentWidth = WindowWidth - Padding.Horizontal;
        int cardWidth = contentWidth - (Pad * 2);
        int innerWidth = cardWidth - (CardInset * 2);

        int y = Pad;

        y += BuildConnectionCard(host, cardWidth, innerWidth, y) + 12;
        y += BuildGeneralCard(host, cardWidth, innerWidth, y) + 12;
        y += BuildNoticesCard(host, cardWidth, innerWidth, y) + 12;
        y += BuildLegalCard(host, cardWidth, innerWidth, y) + 12;
        y += BuildExtraCard(host, cardWidth, innerWidth, y) + 12;
        // The extra 4 widens the gap before the footer.
        y += BuildSubscriptionCard(host, cardWidth, innerWidth, y) + 12 + 4;
        y += BuildFooter(host, contentWidth, y) + Pad;

        // The final y becomes the scrollable height; the client height adds a fixed 44 above it
        // plus the form padding.
        _scroll.SetContentHeight(y);
    ClientSize = new Size(WindowWidth, 44 + y + Padding.Vertical);
        Dpi.ApplyDesignScale(this);
    }

    /// <summary>
    /// The scroll host takes the wheel only when the cursor is over it and it actually moved;
    /// otherwise the base handling runs.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
        {
            return;
        }
        base.OnMouseWheel(e);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Measured again after load because DPI scaling has changed the control sizes since Build;
        // then the window is fitted to the work area with an 8-pixel margin.
        _scroll.MeasureContentHeight(Dpi.Scale(this, Pad));
        WindowFit.FitToWorkArea(this, 8);
    }

    private int BuildConnectionCard(Control host, int cardWidth, int innerWidth, int top)
    {
        Card card = new()
        {
            Location = new Point(Pad, top),
            Width = cardWidth
        };
        host.Controls.Add(card);

        int y = CardInset;

        card.Controls.Add(Heading(TrafficSectionTitle, CardInset, y, innerWidth, Brand.Text, Color.White));
        y += 26;

        _modeChoice = new SegmentedChoice
        {
            Bounds = new Rectangle(CardInset, y, innerWidth, 36),
            Quiet = true,
            BackColor = Color.White
        };
        _modeChoice.SetOptions(
            AppSettings.ModeTitle(ConnectionMode.Full),
            AppSettings.ModeTitle(ConnectionMode.OnDemand));
        // Index 0 is Full and 1 is OnDemand. This must match the SetOptions order and
        // SelectedMode.
        _modeChoice.SelectedIndex = ReadTrafficMode() == ConnectionMode.OnDemand ? 1 : 0;
        // A rejected Full selection is neither hinted nor saved here; RejectUnavailableMode has
        // already updated the hint or switched back.
        _modeChoice.SelectedChanged += delegate
        {
            if (RejectUnavailableMode()) { return; }
            UpdateModeHint();
            ApplyModeChoice();
        };
        // Clicking the already selected Full option while the tunnel is blocked opens the
        // explanation. Preview and suspended changes are ignored.
        _modeChoice.Reselected += delegate
        {
            if (_preview || _suspendApply) { return; }
            if (SelectedMode() != ConnectionMode.Full) { return; }
            if (BlockedTunnel() == null) { return; }
            ExplainBlockedTunnel();
        };
        card.Controls.Add(_modeChoice);
        y += 44;

        _modeHint = Caption(string.Empty,
            new Rectangle(CardInset, y, innerWidth, 50),
            Brand.FontSmall,
            Brand.TextMuted,
            Color.White,
            ContentAlignment.TopLeft);
        card.Controls.Add(_modeHint);
        y += 58;
        // Called only after _modeHint exists, because UpdateModeHint returns early while it is
        // null.
        UpdateModeHint();

        int rowH = AddActionRow(card, y, innerWidth, "В обход VPN ›",
            "Сайты, которые открываются напрямую",
            delegate { Raise(BypassRequested); });
        y += rowH;

        card.Height = y + CardInset;
        return card.Height;
    }

    /// <summary>
    /// Any index other than 1, or a missing selector, counts as Full.
    /// </summary>
    private ConnectionMode SelectedMode()
    {
        return _modeChoice != null && _modeChoice.SelectedIndex == 1 ? ConnectionMode.OnDemand : ConnectionMode.Full;
    }

    /// <summary>
    /// Shows a warning in Brand.Warn only when Full is selected and the tunnel is blocked;
    /// otherwise it shows the mode's normal description in muted color.
    /// </summary>
    private void UpdateModeHint()
    {
        if (_modeHint == null) { return; }
        TunnelDiagnosis? blocked = BlockedTunnel();
        if (blocked != null && SelectedMode() == ConnectionMode.Full)
        {
            _modeHint.Text = "На этом компьютере включить не получится: " + blocked.Short
                + ". Нажмите «Весь трафик» ещё раз — программа покажет, что делать.";
            _modeHint.ForeColor = Brand.Warn;
            return;
        }
        _modeHint.Text = AppSettings.ModeDescription(SelectedMode());
        _modeHint.ForeColor = Brand.TextMuted;
    }

    /// <summary>
    /// Returns the current diagnosis only when it reports the tunnel as unavailable. In preview it
    /// always returns null, so no warnings appear.
    /// </summary>
    private TunnelDiagnosis? BlockedTunnel()
    {
        if (_preview) { return null; }
        TunnelDiagnosis? d = TunnelGate.Current;
        return d != null && !d.Available ? d : null;
    }

    /// <summary>
    /// Returns true when the caller must skip its hint and save. The first Full pick while blocked
    /// keeps Full selected, sets _tunnelWarned and shows the warning. Any later pick switches back
    /// to OnDemand and raises ExplainTunnelRequested.
    /// </summary>
    private bool RejectUnavailableMode()
    {
        if (_preview || _suspendApply) { return false; }
        if (BlockedTunnel() == null || SelectedMode() != ConnectionMode.Full) { return false; }
        if (!_tunnelWarned)
        {
            _tunnelWarned = true;
            UpdateModeHint();
            return true;
        }
        ExplainBlockedTunnel();
        return true;
    }

    /// <summary>
    /// Kept per form instance, so each new settings window warns once before it explains.
    /// </summary>
    private bool _tunnelWarned;

    /// <summary>
    /// Moves the selector to OnDemand under _suspendApply, so any SelectedChanged this raises
    /// neither warns again nor saves. The hint is refreshed before the owner is asked to explain.
    /// </summary>
    private void ExplainBlockedTunnel()
    {
        _suspendApply = true;
        _modeChoice.SelectedIndex = 1;
        _suspendApply = false;
        UpdateModeHint();
        EventHandler? h = ExplainTunnelRequested;
        if (h != null) { h(this, EventArgs.Empty); }
    }

    public event EventHandler? ExplainTunnelRequested;

    /// <summary>
    /// A failed read of the stored mode falls back to Full, so the form still opens.
    /// </summary>
    private static ConnectionMode ReadTrafficMode()
    {
        try
        {
            return AppSettings.TrafficMode;
        }
        catch (Exception)
        {
            return ConnectionMode.Full;
        }
    }

    /// <summary>
    /// The Safe readers map any read exception to a fixed default: false here, true for telemetry
    /// and promo notices, and null for the key.
    /// </summary>
    private static bool SafeAutoConnectEnabled()
    {
        try
        {
            return AppSettings.AutoConnectEnabled;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool SafeTelemetryEnabled()
    {
        try
        {
            return AppSettings.TelemetryEnabled;
        }
        catch (Exception)
        {
            return true;
        }
    }

    private static bool SafePromoNoticesEnabled()
    {
        try
        {
            return AppSettings.PromoNoticesEnabled;
        }
        catch (Exception)
        {
            return true;
        }
    }

    private static string? SafeSubscriptionUrl()
    {
        try
        {
            return AppSettings.SubscriptionUrl;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private int BuildGeneralCard(Control host, int cardWidth, int innerWidth, int top)
    {
        Card card = new()
        {
            Location = new Point(Pad, top),
            Width = cardWidth
        };
        host.Controls.Add(card);

        int y = CardInset;

        card.Controls.Add(Heading("Подключение", CardInset, y, innerWidth, Brand.Text, Color.White));
        y += 30;

        // 48 per switch row is the 42-pixel row plus the 1-pixel divider and its spacing (39 + 9).
        _autoStartToggle = AddSwitchRow(card, y, innerWidth, "Запуск вместе с Windows",
            "Открывать Cydatra при входе в систему",
            AppSettings.AutoStartEnabled);
        _autoStartToggle.CheckedChanged += delegate
        {
            ApplySetting(_autoStartToggle, "запуск вместе с Windows",
                () => AppSettings.AutoStartEnabled = _autoStartToggle.Checked);
        };
        y += 48;

        card.Controls.Add(new Panel
        {
            Bounds = new Rectangle(CardInset, y, innerWidth, 1),
            BackColor = Brand.Border
        });
        y += 9;

        _autoConnectToggle = AddSwitchRow(card, y, innerWidth, "Подключаться при входе в Windows",
            "Если открыли программу сами — подключение по кнопке",
            SafeAutoConnectEnabled());
        _autoConnectToggle.CheckedChanged += delegate
        {
            ApplySetting(_autoConnectToggle, "подключение при входе в Windows",
                () => AppSettings.AutoConnectEnabled = _autoConnectToggle.Checked);
        };
        y += 48;

        card.Controls.Add(new Panel
        {
            Bounds = new Rectangle(CardInset, y, innerWidth, 1),
            BackColor = Brand.Border
        });
        y += 9;

        _telemetryToggle = AddSwitchRow(card, y, innerWidth, "Отчёты об ошибках",
            "Отправлять технические отчёты об ошибках",
            SafeTelemetryEnabled());
        // Writes the consent first, then updates the telemetry client and heartbeat. If any step
        // throws, ApplySetting flips the switch back. The continuation reads Exception only on a
        // fault, so the failure counts as observed.
        _telemetryToggle.CheckedChanged += delegate
        {
            ApplySetting(_telemetryToggle, "отчёты об ошибках", delegate
            {
                AppSettings.TelemetryEnabled = _telemetryToggle.Checked;
                if (_telemetry != null)
                {
                    _telemetry.ApplyConsentEpoch(AppSettings.DiagnosticTelemetryEpoch)
                        .ContinueWith(t => _ = t.Exception,
                            TaskContinuationOptions.OnlyOnFaulted);
                    _telemetry.Enabled = _telemetryToggle.Checked;
                }
                if (_pulse != null)
                {
                    _pulse.SetEnabled(_telemetryToggle.Checked);
                }
            });
        };
        // The last row uses the plain row height because no divider follows it.
        y += RowHeight;

        card.Height = y + CardInset;
        return card.Height;
    }

    private int BuildNoticesCard(Control host, int cardWidth, int innerWidth, int top)
    {
        Card card = new()
        {
            Location = new Point(Pad, top),
            Width = cardWidth
        };
        host.Controls.Add(card);

        int y = CardInset;

        card.Controls.Add(Heading("Уведомления", CardInset, y, innerWidth, Brand.Text, Color.White));
        y += 30;

        _promoToggle = AddSwitchRow(card, y, innerWidth, "Акции и новости Cydatra",
            "Показывать их в колокольчике",
            SafePromoNoticesEnabled());
        _promoToggle.CheckedChanged += delegate
        {
            ApplySetting(_promoToggle, "акции и новости",
                () => AppSettings.PromoNoticesEnabled = _promoToggle.Checked);
        };
        y += 48;

        Label note = Caption("Сообщения о подписке, техработах и ответы поддержки приходят всегда.",
            new Rectangle(CardInset, y, innerWidth, 18), Brand.FontSmall, Brand.TextMuted, Color.White,
            ContentAlignment.TopLeft);
        // Measured so that text wrapping at this width makes the note and card taller; it is never
        // shorter than 18.
        note.Height = Math.Max(18, ContentView.MeasureTextFor(card, note.Text, Brand.FontSmall, innerWidth));
        card.Controls.Add(note);
        y += note.Height;

        card.Height = y + CardInset;
        return card.Height;
    }

    private int BuildLegalCard(Control host, int cardWidth, int innerWidth, int top)
    {
        Card card = new()
        {
            Location = new Point(Pad, top),
            Width = cardWidth
        };
        host.Controls.Add(card);

        int y = CardInset;

        card.Controls.Add(Heading("Документы", CardInset, y, innerWidth, Brand.Text, Color.White));
        y += 30;

        // Document and action rows always advance y by 40: a 20-pixel link, an 18-pixel hint and 2
        // spare.
        y += AddDocumentRow(card, y, innerWidth, "Оферта", "Условия доступа, оплаты и автопродления", LegalKind.Offer);

        card.Controls.Add(new Label
        {
            Bounds = new Rectangle(CardInset, y + 4, innerWidth, 1),
            BackColor = Brand.Border,
            Text = string.Empty
        });
        y += 10;

        y += AddDocumentRow(card, y, innerWidth, "Политика конфиденциальности",
            "Какие данные мы собираем и зачем", LegalKind.Privacy);

        card.Height = y + CardInset;
        return card.Height;
    }

    /// <summary>
    /// Copies the kind into a local so the click handler uses this row's value.
    /// </summary>
    private int AddDocumentRow(Control card, int y, int innerWidth, string title, string description, LegalKind kind)
    {
        LegalKind captured = kind;
        return AddActionRow(card, y, innerWidth, title, description,
            delegate { OpenLegal(captured); });
    }

    /// <summary>
    /// Discards the hint and returns the fixed 40-pixel row height, not the link.
    /// </summary>
    private int AddActionRow(Control card, int y, int innerWidth, string title, string description, EventHandler onClick)
    {
        Label hint;
        AddActionRow(card, y, innerWidth, title, description, onClick, out hint);
        return 40;
    }

    /// <summary>
    /// Returns the link, and the hint through out, so callers can change them later, as the update
    /// row and document rows do.
    /// </summary>
    private LinkText AddActionRow(Control card, int y, int innerWidth, string title, string description, EventHandler onClick,
        out Label hint)
    {
        LinkText link = new()
        {
            Text = title,
            Font = Brand.FontBody,
            Bounds = new Rectangle(CardInset, y, innerWidth, 20),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.White
        };
        link.Click += onClick;
        card.Controls.Add(link);

        hint = Caption(description, new Rectangle(CardInset, y + 20, innerWidth, 18),
            Brand.FontSmall, Brand.TextMuted, Color.White, ContentAlignment.MiddleLeft);
        card.Controls.Add(hint);
        return link;
    }

    private static int AddRowSeparator(Control card, int y, int innerWidth)
    {
        card.Controls.Add(new Label
        {
            Bounds = new Rectangle(CardInset, y + 4, innerWidth, 1),
            BackColor = Brand.Border,
            Text = string.Empty
        });
        return 5 + 5;
    }

    private int BuildExtraCard(Control host, int cardWidth, int innerWidth, int top)
    {
        Card card = new()
        {
            Location = new Point(Pad, top),
            Width = cardWidth
        };
        host.Controls.Add(card);

        int y = CardInset;

        card.Controls.Add(Heading("Дополнительно", CardInset, y, innerWidth, Brand.Text, Color.White));
        y += 30;

        // Slots without content are skipped entirely. Each shown slot adds 40 plus a 10-pixel
        // separator, so two documents add 100 pixels above the log row.
        if (_serverDocRows)
        {
            foreach (string slot in MainForm.DocRowSlots)
            {
                ContentDoc? doc = ServerDocFor(slot);
                if (!ServerDocForm.HasContent(doc))
                {
                    continue;
                }
                string captured = slot;
                Label hint;
                LinkText row = AddActionRow(card, y, innerWidth, ServerDocForm.TitleOf(slot, doc),
                    ServerDocForm.HintOf(doc),
                    delegate { RaiseServerDoc(captured); }, out hint);
                hint.AutoEllipsis = true;
                // The indexer overwrites, so a slot listed twice keeps only its last row.
                _serverDocLinks[slot] = row;
                y += 40;
                y += AddRowSeparator(card, y, innerWidth);
            }
        }

        y += AddActionRow(card, y, innerWidth, "Журнал", "Диагностика для поддержки",
            delegate { Raise(LogsRequested); });

        y += AddRowSeparator(card, y, innerWidth);

        y += AddActionRow(card, y, innerWidth, "Отправить журнал в поддержку",
            "Одним сообщением, вместе с описанием компьютера",
            delegate { Raise(SendLogRequested); });

        y += AddRowSeparator(card, y, innerWidth);

        // Stored so SetUpdateRow can change the title, hint and enabled state later.
        _updateLink = AddActionRow(card, y, innerWidth, "Проверить обновления", "Есть ли новая версия Cydatra",
            delegate { Raise(UpdateCheckRequested); }, out _updateHint);
        y += 40;

        y += AddRowSeparator(card, y, innerWidth);

        y += AddActionRow(card, y, innerWidth, "Выйти из Cydatra", "Полностью закрыть приложение",
            delegate { Raise(ExitRequested); });

        card.Height = y + CardInset;
        return card.Height;
    }

    /// <summary>
    /// Shared by the action rows. With no subscribers the click does nothing.
    /// </summary>
    private void Raise(EventHandler? handler)
    {
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Each press sends its own ServerDocRowEventArgs carrying the slot key.
    /// </summary>
    private void RaiseServerDoc(string slot)
    {
        EventHandler<ServerDocRowEventArgs>? handler = ServerDocRequested;
        if (handler != null)
        {
            handler(this, new ServerDocRowEventArgs(slot));
        }
    }

    /// <summary>
    /// Uses the content store when there is one. Without a store, a real window gets null and so no
    /// row. Preview parses a built-in sample envelope for the slot, and a failed parse also gives
    /// null.
    /// </summary>
    private ContentDoc? ServerDocFor(string slot)
    {
        if (_content != null)
        {
            return _content.Doc(slot);
        }
        if (!_preview)
        {
            return null;
        }
        ContentEnvelope? envelope = ContentModel.ParseEnvelope(ServerDocForm.PreviewEnvelopeJson(slot));
        return envelope == null ? null : envelope.Doc(slot);
    }

    /// <summary>
    /// Keeps at most one legal window. A second click while it is open only brings it forward, and
    /// FormClosed clears the field so the next click creates a new one. With a real store, a
    /// content refresh is started after showing and is not awaited.
    /// </summary>
    private void OpenLegal(LegalKind kind)
    {
        if (_legalForm != null && !_legalForm.IsDisposed)
        {
            _legalForm.Activate();
            return;
        }
        _legalForm = new LegalForm(_content, kind);
        _legalForm.FormClosed += delegate { _legalForm = null; };
        _legalForm.Show(FindForm());

        if (_content != null && !_preview)
        {
            _content.RefreshAsync();
        }
    }

    /// <summary>
    /// The key field is a borderless TextBox inside a rounded Card. A label on top of it acts as a
    /// placeholder, and leaving the field saves the key.
    /// </summary>
    private int BuildSubscriptionCard(Control host, int cardWidth, int innerWidth, int top)
    {
        Card card = new()
        {
            Location = new Point(Pad, top),
            Width = cardWidth
        };
        host.Controls.Add(card);

        int y = CardInset;

        card.Controls.Add(Heading("Ключ доступа", CardInset, y, innerWidth, Brand.Text, Color.White));
        y += 26;

        card.Controls.Add(Caption("Заполняйте, только если ключ прислала поддержка.",
            new Rectangle(CardInset, y, innerWidth, 16), Brand.FontSmall, Brand.TextMuted, Color.White,
            ContentAlignment.TopLeft));
        y += CardInset;

        Card box = new()
        {
            Location = new Point(CardInset, y),
            Width = innerWidth,
            ShowShadow = false,
            ShadowSpread = 0,
            CornerRadius = 10,
            BorderColor = Brand.BorderStrong
        };
        card.Controls.Add(box);

_subUrlBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Brand.Surface,
            ForeColor = Brand.Text,
            Font = Brand.FontBody,
            Text = SafeSubscriptionUrl() ?? string.Empty
        };
        // The text box height comes from its preferred height, converted back to design units so
        // the final scaling does not apply twice.
        _subUrlBox.Bounds = new Rectangle(12, 10, innerWidth - 24,
            Dpi.ToLayout(card, _subUrlBox.PreferredHeight));

        _subUrlPlaceholder = new Label
        {
            Text = "Ключ, который прислала поддержка",
            AutoSize = false,
            Bounds = new Rectangle(12, 10, innerWidth - 24,
                Math.Max(_subUrlBox.Height,
                    ContentView.MeasureTextFor(card, "Ключ, который прислала поддержка", Brand.FontBody, innerWidth - 24))),
            Font = Brand.FontBody,
            ForeColor = Brand.TextFaint,
            BackColor = Brand.Surface,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            Visible = _subUrlBox.TextLength == 0
        };
        _subUrlPlaceholder.Click += delegate { _subUrlBox.Focus(); };
        // Added before the text box, which puts it in front in the z-order so it covers the empty
        // box. A click on it moves focus to the box underneath.
        box.Controls.Add(_subUrlPlaceholder);

        box.Controls.Add(_subUrlBox);
        // 10 pixels of padding above and below the text box.
        box.Height = _subUrlBox.Height + 20;

        _subUrlBox.TextChanged += delegate
        {
            _subUrlPlaceholder.Visible = _subUrlBox.TextLength == 0;
        };

        _subUrlBox.Enter += delegate
        {
            box.BorderColor = Brand.Accent;
            box.Invalidate();
        };

        _subUrlBox.Leave += delegate
        {
            box.BorderColor = Brand.BorderStrong;
            box.Invalidate();
            ApplySubscriptionUrl();
        };

        y += box.Height;

        card.Height = y + CardInset;
        return card.Height;
    }

    /// <summary>
    /// The left caption is 240 wide, and the error note starts 4 pixels to its right. With
    /// contentWidth 598 the note is max(80, 598 - 16 - 6 - 266) = 310 wide, right-aligned.
    /// </summary>
    private int BuildFooter(Control host, int contentWidth, int top)
    {
        host.Controls.Add(Caption("Cydatra 1.4.119",
            new Rectangle(CardInset, top, 240, 20),
            Brand.FontCaption,
            Brand.TextSubtle,
            Brand.Bg,
            ContentAlignment.MiddleLeft));

        _footerNote = Caption(string.Empty,
            new Rectangle(CardInset + 244, top, Math.Max(80, contentWidth - Pad - SurfaceInset - (CardInset + 244)), 20),
            Brand.FontCaption, Brand.Danger, Brand.Bg,
            ContentAlignment.MiddleRight);
        host.Controls.Add(_footerNote);

        return 20;
    }

    /// <summary>
    /// Runs the write and clears the footer note on success. On failure it logs the error type and
    /// message, names the setting in the footer, and flips the given switch back under
    /// _suspendApply so the revert is not written. A null toggle, as for the mode and key, leaves
    /// the control as it is.
    /// </summary>
    private void ApplySetting(ToggleSwitch? toggle, string name, Action write)
    {
        if (_preview || _suspendApply)
        {
            return;
        }
        try
        {
            write();
            ShowFooterNote(null);
        }
        catch (Exception ex)
        {
            AppLog.Write("settings_write_fail " + name + ": " + ex.GetType().Name + ": " + ex.Message);
            ShowFooterNote("Не удалось сохранить: " + name);
            if (toggle != null)
            {
                _suspendApply = true;
                toggle.Checked = !toggle.Checked;
                _suspendApply = false;
            }
        }
    }

    private void ShowFooterNote(string? text)
    {
        if (_footerNote != null)
        {
            _footerNote.Text = text ?? string.Empty;
        }
    }

    /// <summary>
    /// Drops the measured row height; the card builders step by fixed amounts instead.
    /// </summary>
    private static ToggleSwitch AddSwitchRow(Control card, int y, int innerWidth,
        string title, string description, bool value)
    {
        int rowH;
        return AddSwitchRow(card, y, innerWidth, title, description, value, out rowH);
    }

    private static ToggleSwitch AddSwitchRow(Control card, int y, int innerWidth,
        string title, string description, bool value, out int rowHeight)
    {
        ToggleSwitch toggle = new()
        {
            Checked = value,
            Location = new Point(CardInset + innerWidth - 46, y + 8),
            BackColor = Color.White
        };
        card.Controls.Add(toggle);

        int textWidth = innerWidth - 46 - 16;
        int descHeight = Math.Max(18, ContentView.MeasureTextFor(card, description, Brand.FontSmall, textWidth));
        rowHeight = Math.Max(RowHeight, 20 + descHeight + 4);

        Label label = Caption(title, new Rectangle(CardInset, y, textWidth, 20),
            Brand.FontBodyBold, Brand.Text, Color.White, ContentAlignment.MiddleLeft);
        Label desc = Caption(description, new Rectangle(CardInset, y + 20, textWidth, descHeight),
            Brand.FontSmall, Brand.TextMuted, Color.White,
            (descHeight > 18 ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft));

        label.Cursor = Cursors.Hand;
        desc.Cursor = Cursors.Hand;

        // Clicking the title or description sets Checked the same way the switch does, so the same
        // CheckedChanged save path runs.
        EventHandler flip = delegate { toggle.Checked = !toggle.Checked; };
        label.Click += flip;
        desc.Click += flip;

        card.Controls.Add(label);
        card.Controls.Add(desc);

        return toggle;
    }

    private static Label Heading(string text, int x, int y, int width, Color color, Color back)
    {
        return Caption(text, new Rectangle(x, y, width, 20), Brand.FontHeading, color, back,
            ContentAlignment.MiddleLeft);
    }

    private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back,
        ContentAlignment align)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            Bounds = bounds,
            Font = font,
            ForeColor = fore,
            BackColor = back,
            TextAlign = align,
            UseMnemonic = false
        };
    }

    /// <summary>
    /// KeyPreview lets the form see the keys first. Escape always closes, and Enter closes unless
    /// focus is on a switch, where it would toggle it. Closing runs the save in OnFormClosing.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            Close();
            return;
        }
        if (e.KeyCode == Keys.Return && ActiveControl is not ToggleSwitch)
        {
            e.SuppressKeyPress = true;
            Close();
        }
    }

    private void ApplyModeChoice()
    {
        // Passes no toggle, so a failed mode write leaves the selector showing the new choice.
        ApplySetting(null, "режим работы", delegate { AppSettings.TrafficMode = SelectedMode(); });
    }

    /// <summary>
    /// Called when the key box loses focus and again while closing. Text that Inspect rejects only
    /// shows a footer note and is not saved. Empty text clears the stored key to null. Valid text
    /// is stored in its normalized form.
    /// </summary>
    private void ApplySubscriptionUrl()
    {
        SubUrlProblem problem = SubscriptionKey.Inspect(_subUrlBox.Text, out string normalized);
        if (problem != SubUrlProblem.Ok && problem != SubUrlProblem.Empty)
        {
            ShowFooterNote("Это не похоже на ключ — проверьте, что скопировали его целиком");
            return;
        }
        ApplySetting(null, "ключ доступа", delegate
        {
            AppSettings.SubscriptionUrl = problem == SubUrlProblem.Empty ? null : normalized;
        });
    }

    /// <summary>
    /// Closes the legal window together with this one so it does not outlive its owner.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (_legalForm != null && !_legalForm.IsDisposed)
        {
            _legalForm.Close();
        }
        base.OnFormClosed(e);
    }

    /// <summary>
    /// After base processing, a real window saves the key. While connected, it asks about
    /// reconnecting only if the mode now differs from _modeAtOpen; changing the key alone does not
    /// prompt.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (_preview)
        {
            return;
        }

        ApplySubscriptionUrl();

        if (!VpnConnected)
        {
            return;
        }

        if (_modeAtOpen != SelectedMode())
        {
            AskAboutReconnect("Новый режим");
            return;
        }
    }

    private void AskAboutReconnect(string subject)
    {
        DialogResult answer = MessageBox.Show(
            this,
            subject + " начнёт работать после переподключения." + Environment.NewLine + Environment.NewLine
                + "Переподключиться сейчас?",
            "Cydatra",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        // A No answer, or any result other than Yes, leaves ReconnectRequested false.
        ReconnectRequested = answer == DialogResult.Yes;
    }

    /// <summary>
    /// Draws a 1-pixel outline only when the form is top-level. The color is a 0.35 mix of the
    /// border and faint text colors, and Width - 1 and Height - 1 keep the line inside the window.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!TopLevel) { return; }
        using Pen pen = new(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
