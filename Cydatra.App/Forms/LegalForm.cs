using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Cydatra.App.Content;
using Cydatra.App.Ui;

namespace Cydatra.App
{
    /// <summary>
    /// Оферта или политика конфиденциальности — прокручиваемый текст с заголовками разделов.
    /// Действующая редакция приходит с сервера в слотах <c>legal_offer</c> и <c>legal_privacy</c>;
    /// пока её нет (нет связи, первый запуск), показывается копия из <see cref="LegalTexts"/>
    /// с пометкой об этом. Когда хранилище получает свежие документы, окно перерисовывается само.
    /// </summary>
    public sealed class LegalForm : Form
    {
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int MaxWindowHeight = 672;
        private const int MinWindowHeight = 320;

        internal const string OfferSlot = "legal_offer";
        internal const string PrivacySlot = "legal_privacy";

        private readonly ContentStore _store;
        private readonly LegalKind _kind;
        private readonly bool _preview;
        /// <summary>Превью: показать копию из программы с пометкой, как без связи.</summary>
        private readonly bool _previewLocal;

        private ScrollHost _scroll;
        private TitleBar _titleBar;
        private Card _card;
        private ContentView _view;
        private EventHandler _storeChanged;

        public LegalForm(ContentStore content, LegalKind kind)
            : this(content, kind, false, false)
        {
        }

        private LegalForm(ContentStore content, LegalKind kind, bool preview, bool previewLocal)
        {
            _store = content;
            _kind = kind;
            _preview = preview;
            _previewLocal = previewLocal;

            Build();
            Dpi.ApplyDesignScale(this);

            if (_store != null && !_preview)
            {
                _storeChanged = delegate { OnUi(RefreshDoc); };
                _store.Changed += _storeChanged;
            }
        }

        /// <summary>
        /// Окно превью без сети: текст из программы. <paramref name="tier"/>: «privacy» —
        /// политика, иначе оферта; «local» или «offline» — с пометкой о копии, как без связи.
        /// </summary>
        internal static LegalForm CreateForPreview(string tier)
        {
            string t = (tier ?? string.Empty).Trim().ToLowerInvariant();
            LegalKind kind = t.Contains("privacy") ? LegalKind.Privacy : LegalKind.Offer;
            bool local = t.Contains("local") || t.Contains("offline");
            LegalForm form = new LegalForm(null, kind, true, local);
            form.RefreshDoc();
            return form;
        }

        private static string TitleOf(LegalKind kind)
        {
            return kind == LegalKind.Privacy ? LegalTexts.PrivacyTitle : LegalTexts.OfferTitle;
        }

        private static string SlotOf(LegalKind kind)
        {
            return kind == LegalKind.Privacy ? PrivacySlot : OfferSlot;
        }

        private static ContentDoc BundledDoc(LegalKind kind)
        {
            return kind == LegalKind.Privacy ? LegalTexts.PrivacyDoc() : LegalTexts.OfferDoc();
        }

        /// <summary>
        /// Документ с сервера, если он есть и не пуст; иначе копия из программы
        /// (<paramref name="local"/> = true).
        /// </summary>
        private ContentDoc CurrentDoc(out bool local)
        {
            if (_preview)
            {
                local = _previewLocal;
                return BundledDoc(_kind);
            }
            ContentDoc served = _store == null ? null : _store.Doc(SlotOf(_kind));
            if (served != null && served.Blocks != null && HasText(served.Blocks))
            {
                local = false;
                return served;
            }
            local = true;
            return BundledDoc(_kind);
        }

        private static bool HasText(List<ContentBlock> blocks)
        {
            foreach (ContentBlock block in blocks)
            {
                if (block != null && ContentView.IsTextual(block.Kind))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Что рисуется: пометка о копии (если это копия) и текстовые блоки документа (заголовок окна — в полосе сверху).
        /// </summary>
        private static List<ContentBlock> BlocksOf(ContentDoc doc, bool local)
        {
            List<ContentBlock> blocks = new List<ContentBlock>();
            if (local)
            {
                blocks.Add(new ContentBlock
                {
                    Kind = ContentBlockKind.Callout,
                    Id = "local_copy",
                    Tone = "warn",
                    Text = LegalTexts.LocalCopyNote,
                });
            }
            if (doc != null && doc.Blocks != null)
            {
                foreach (ContentBlock block in doc.Blocks)
                {
                    if (block != null && ContentView.IsTextual(block.Kind))
                    {
                        blocks.Add(block);
                    }
                }
            }
            return blocks;
        }

        private void Build()
        {
            string title = TitleOf(_kind);
            Text = "Cydatra — " + title;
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
            ClientSize = new Size(S(WindowWidth), S(MaxWindowHeight));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            _titleBar = new TitleBar { Text = title, ShowMinimize = false };
            _titleBar.CloseRequested += delegate { Close(); };
            Controls.Add(_titleBar);

            _card = new Card { Name = "legalCard", Location = new Point(Pad, Pad), Width = CardWidth() };
            _scroll.Content.Controls.Add(_card);

            _view = new ContentView
            {
                Location = new Point(CardInset, CardInset),
                Width = InnerWidth(),
                BackColor = Color.White,
            };
            _card.Controls.Add(_view);
        }

        private static int CardWidth()
        {
            return WindowWidth - Pad * 2;
        }

        private static int InnerWidth()
        {
            return CardWidth() - CardInset * 2;
        }

        private void RefreshDoc()
        {
            if (_view == null || IsDisposed)
            {
                return;
            }
            bool local;
            ContentDoc doc = CurrentDoc(out local);
            _view.SetBlocks(BlocksOf(doc, local));
            LayoutContent();
        }

        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            int inner = S(InnerWidth());
            _view.Width = inner;
            int measured = _view.Measure(inner);
            _view.Height = Math.Max(1, measured);

            _card.Height = S(CardInset) + measured + S(CardInset);
            int contentHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(contentHeight);

            int total = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth),
                Math.Max(S(MinWindowHeight), Math.Min(S(MaxWindowHeight), total)));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshDoc();
            WindowFit.FitToWorkArea(this, 8);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Unsubscribe();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Unsubscribe();
            }
            base.Dispose(disposing);
        }

        private void Unsubscribe()
        {
            if (_storeChanged != null && _store != null)
            {
                _store.Changed -= _storeChanged;
            }
            _storeChanged = null;
        }

        /// <summary>Событие хранилища приходит из фонового потока — в поток окна.</summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
