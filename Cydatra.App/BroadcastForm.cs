using Cydatra.App.Ui;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Notice = Cydatra.Core.BroadcastNotice;


namespace Cydatra.App
{
	/// <summary>Модальное окно рассылки шириной 480 пунктов макета. У фирменного оформления
	/// заголовок лежит на полосе с диагональным градиентом.
	/// <para>Доступность: <c>Escape</c> закрывает окно.</para>
	/// </summary>
	internal sealed class BroadcastForm : Form
	{
		/// <summary>Ширина окна в пунктах макета.</summary>
		public const int WindowWidth = 480;

		/// <summary>Поля тела в пунктах макета.</summary>
		private const int Pad = 24;
		/// <summary>Значок-бейдж: 40 пт, радиус 12.</summary>
		private const int BadgeSide = 40, BadgeRadius = 12, BadgeGlyph = 22;
		/// <summary>Вертикали макета: 24 → 40 (значок) → 16 → заголовок → 8 → текст → 16.</summary>
		private const int GapBadgeTitle = 16, GapTitleText = 8, GapTextCheck = 16;
		/// <summary>Флажок 18×18 по центру строки с текстом «Больше не показывать».</summary>
		private const int CheckSide = 18, GapCheckLabel = 8;
		/// <summary>Отступ под кнопками и зазор между кнопками.</summary>
		private const int GapButtons = 24, ButtonGap = 8;
		/// <summary>Крестик макета: <c>x=440 y=12 … h=28</c>.</summary>
		private const int CloseSide = 28, CloseInset = 12, CloseGlyph = 12;
		private const TextFormatFlags TitleFlags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak
			| TextFormatFlags.NoPadding;
		private const int MaxWindowHeight = 672;

		private readonly Notice _notice;
		private readonly bool _buttonUsable, _hero, _offersNeverAgain;
		private readonly float _k;
		private readonly Font _titleFont, _boldFont;
		private RichTextLayout.Layout _text;
		private Rectangle _headRect, _badgeRect, _titleRect, _closeRect, _checkRect, _checkRowRect;
		private Point _textAt;
		private FlatButton _closeButton, _actionButton;
		private bool _never, _hoverClose, _hoverCheck;

		/// <summary>«Больше не показывать» отмечено (только для сообщений, где оно предусмотрено).</summary>
		public bool NeverAgain => _never && _offersNeverAgain;

		/// <summary>Окно закрыто кнопкой действия сообщения.</summary>
		public bool ActionPressed { get; private set; }

		private BroadcastForm(Notice notice, bool buttonUsable, bool details)
		{
			_notice = notice;
			// The action button exists only when the notice has one. This is what makes the
			// unchecked _notice.Button.Label in Build valid.
			_buttonUsable = buttonUsable && notice.Button != null;
			_hero = BroadcastView.IsHero(notice, _buttonUsable);
			// The details window never offers the checkbox. NeverAgain also checks this flag, so
			// _never counts only where the checkbox is offered.
			_offersNeverAgain = !details && notice.OffersNeverAgain;
			_k = Dpi.Factor(this);
			_titleFont = Brand.FontNavBrand;
			// The form owns this font and disposes it in Dispose. _titleFont is Brand's shared
			// font and is left alone.
			_boldFont = new Font(Brand.FontBody.FontFamily, Brand.FontBody.SizeInPoints, FontStyle.Bold);
			Build();
			// Окно строится в пунктах макета и один раз масштабируется под экран.
			Dpi.ApplyDesignScale(this);
		}

		/// <summary>Фабрики: «при запуске» — с флажком «больше не показывать», если сообщение его
		/// предусматривает; «детали» — без него.</summary>
		public static BroadcastForm AtLaunch(Notice notice, bool buttonUsable) => new BroadcastForm(notice, buttonUsable, false);
		public static BroadcastForm Details(Notice notice, bool buttonUsable) => new BroadcastForm(notice, buttonUsable, true);

		/// <summary>
		/// Окно для обзора макетов. Состояния: «once» — разовый показ, «checked» — с отмеченным
		/// флажком, «service…» — служебное сообщение («service-modal» — в модалке),
		/// «…details» — окно деталей. Рисуется тем же <c>OnPaint</c>, что и настоящее окно.
		/// </summary>
		internal static BroadcastForm CreateForPreview(string state)
		{
			// A null state is treated as empty. Any state not listed gives the offer notice in the
			// launch window.
			var normalized = (state ?? string.Empty).Trim().ToLowerInvariant();
			var notice = normalized.StartsWith("service", StringComparison.Ordinal)
				? BroadcastView.PreviewService()
				: BroadcastView.PreviewOffer();
			if (normalized == "once" || normalized == "service-modal")
			{
				// "once" repeats always and "service-modal" repeats per session. Both are forced
				// to modal display.
				notice.Repeat = normalized == "once" ? Cydatra.Core.BroadcastRepeat.Always : Cydatra.Core.BroadcastRepeat.Session;
				notice.Display = Cydatra.Core.BroadcastDisplay.Modal;
			}
			var preview = normalized.EndsWith("details", StringComparison.Ordinal)
				? Details(notice, true)
				: AtLaunch(notice, true);
			// The preview overrides CenterParent because it has no owner window.
			preview.StartPosition = FormStartPosition.CenterScreen;
			preview.ShowInTaskbar = true;   // так окно обзора видно в системном переключателе
			if (normalized == "checked") preview._never = true;
			return preview;
		}

		/// <summary>Перевод пунктов макета в пиксели после масштабирования окна.</summary>
		private int S(int value)
		{
			// Points are rounded to pixels. For example, at _k = 1.5, S(24) = 36 and S(40) = 60.
			return (int)System.Math.Round(value * _k);
		}

		private Rectangle P(Rectangle r)
		{
			// An empty rectangle stays empty, so the IsEmpty checks still mean "absent" after
			// scaling.
			return r.IsEmpty ? r : new Rectangle(S(r.X), S(r.Y), S(r.Width), S(r.Height));
		}

		private void Build()
		{
			Text = "Cydatra — " + (_notice.Title ?? string.Empty);
			// Окно строится в пунктах макета; AutoScale с AutoScaleDimensions=96 — нейтральная
			// опора (делитель 1.0), чтобы ApplyDesignScale ниже масштабировал ровно один раз.
			AutoScaleMode = AutoScaleMode.Dpi;
			AutoScaleDimensions = new SizeF(96f, 96f);
			DoubleBuffered = true;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			BackColor = Brand.Surface;
			Font = Brand.FontBody;
			KeyPreview = true;
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

			_closeButton = new FlatButton
			{
				Kind = _buttonUsable ? FlatButtonKind.Neutral : FlatButtonKind.Primary,
				Text = "Закрыть",
				Height = 38,
				BackColor = Brand.Surface,
			};
			_closeButton.Click += delegate { Close(); };
			Controls.Add(_closeButton);

			if (_buttonUsable)
			{
				_actionButton = new FlatButton { Kind = FlatButtonKind.Primary, Text = _notice.Button.Label, Height = 38, BackColor = Brand.Surface };
				// ActionPressed is set before Close so the caller can read it once the dialog
				// returns. The close button and the cross leave it false.
				_actionButton.Click += delegate { ActionPressed = true; Close(); };
				Controls.Add(_actionButton);
			}

			LayoutWindow();
		}

		/// <summary>Пиксели вывода — в пункты макета.</summary>
		private int D(int physical)
		{
			return Dpi.ToDesign(physical, _k);
		}

		/// <summary>Ширина кнопки: ширина надписи + 40 пт, но не меньше 110.</summary>
		private int MeasureButton(FlatButton button)
		{
			var textWidth = TextRenderer.MeasureText(
				button.Text ?? string.Empty, button.Font,
				new Size(int.MaxValue, int.MaxValue),
				TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
			// For example, a label measuring 60 points gives 110, and one measuring 90 points
			// gives 130.
			return System.Math.Max(110, D(textWidth) + 40);
		}

		private void LayoutWindow()
		{
			// Размещение и размер окна ведутся в пунктах макета; OnPaint переводит их в пиксели через S().
			var titleHeight = D(TextRenderer.MeasureText(
				_notice.Title ?? string.Empty, _titleFont,
				new Size(S(WindowWidth - 2 * Pad - CloseSide), int.MaxValue),
				TitleFlags).Height);
			_badgeRect = new Rectangle(Pad, Pad, BadgeSide, BadgeSide);
			_titleRect = new Rectangle(Pad, _badgeRect.Bottom + GapBadgeTitle,
				WindowWidth - 2 * Pad, titleHeight);

			var y = _titleRect.Bottom;
			// For example, with a 30 pt title the title starts at 80. In hero mode the band ends
			// at 134 and the text starts at 158. Otherwise the text starts at 118.
			if (_hero)
			{
				y += Pad;
				_headRect = new Rectangle(0, 0, WindowWidth, y);
				y += Pad;
			}
			else
			{
				_headRect = Rectangle.Empty;
				y += GapTitleText;
			}

			_closeRect = new Rectangle(WindowWidth - CloseInset - CloseSide, CloseInset, CloseSide, CloseSide);

			// Текст — фрагменты сообщения с жирными участками, перенос через RichTextLayout.
			using (var probe = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
			{
				// The rich text wraps at a pixel width, using a screen Graphics as the measuring
				// device. Its pixel Height is converted back to points below.
				_text = RichTextLayout.Build(BroadcastView.Runs(_notice, Brand.Text),
					Brand.FontBody, _boldFont, S(WindowWidth - 2 * Pad), probe);
			}
			_textAt = new Point(Pad, y);
			y += D(_text.Height);

			if (_offersNeverAgain)
			{
				y += GapTextCheck;
				var labelWidth = D(TextRenderer.MeasureText("Больше не показывать", Brand.FontBody,
					new Size(int.MaxValue, int.MaxValue),
					TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
				// Row height is max(18, font height in points) + 8. The checkbox is centred
				// vertically inside the row.
				var rowHeight = System.Math.Max(CheckSide, D(Brand.FontBody.Height)) + 8;
				// Вся строка флажка — зона для мыши (без неё цель — только флажок в 18 пт).
				_checkRowRect = new Rectangle(Pad - 4, y, CheckSide + GapCheckLabel + labelWidth + 8, rowHeight);
				_checkRect = new Rectangle(Pad, y + (rowHeight - CheckSide) / 2, CheckSide, CheckSide);
				y += rowHeight;
			}
			else
			{
				_checkRowRect = Rectangle.Empty;
				_checkRect = Rectangle.Empty;
			}

			y += Pad;   // отступ 24 до кнопок — как в макете

			// Кнопки выровнены по правому краю: действие правее закрытия.
			var right = WindowWidth - Pad;
			if (_actionButton != null)
			{
				// Длинный ярлык ужимается, а не выталкивает кнопки за границы окна.
				var room = WindowWidth - 2 * Pad - MeasureButton(_closeButton) - ButtonGap;
				_actionButton.Width = System.Math.Min(room, MeasureButton(_actionButton));
				_actionButton.Location = new Point(right - _actionButton.Width, y);
				right = _actionButton.Left - ButtonGap;
			}
			_closeButton.Width = MeasureButton(_closeButton);
			_closeButton.Location = new Point(right - _closeButton.Width, y);
			y += _closeButton.Height + GapButtons;

			// The window height never exceeds 672 design points. ApplyDesignScale later scales
			// this size.
			ClientSize = new Size(WindowWidth, System.Math.Min(MaxWindowHeight, y));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			Brand.PrepareGraphics(g);
			g.Clear(Brand.Surface);

			Color tone, toneLight;
			BroadcastView.ToneColors(_notice.Tone, out tone, out toneLight);

			var badge = P(_badgeRect);
			if (_hero)
			{
				// Полоса заголовка — диагональный градиент от акцента к HeroGradientTo.
				var head = P(_headRect);
				// The band is stretched to the real client width so rounding in S(480) cannot
				// leave an unfilled strip.
				head.Width = ClientSize.Width;
				// Max(1, …) keeps the brush rectangle non-empty, because LinearGradientBrush
				// rejects zero width or height.
				using (var fill = new LinearGradientBrush(new Rectangle(0, 0, System.Math.Max(1, head.Width), System.Math.Max(1, head.Height)),
					Brand.Accent, Brand.HeroGradientTo, LinearGradientMode.ForwardDiagonal))
				{
					g.FillRectangle(fill, head);
				}
				Brand.FillRounded(g, badge, S(BadgeRadius), Color.FromArgb(41, 255, 255, 255));
			}
			else
			{
				Brand.FillRounded(g, badge, S(BadgeRadius), tone);
			}

			var glyphSide = S(BadgeGlyph);
			LineIcons.Draw(g, BroadcastView.GlyphFor(_notice),
				new RectangleF(badge.X + (badge.Width - glyphSide) / 2f, badge.Y + (badge.Height - glyphSide) / 2f, glyphSide, glyphSide),
				_hero ? Color.White : toneLight);

			var titleRect = P(_titleRect);
			TextRenderer.DrawText(g, _notice.Title ?? string.Empty, _titleFont,
				new Rectangle(titleRect.X, titleRect.Y, titleRect.Width - S(CloseSide), titleRect.Height),
				_hero ? Color.White : Brand.Text, TitleFlags);

			RichTextLayout.Paint(g, _text, S(_textAt.X), S(_textAt.Y), Brand.Text, Brand.Accent);

			// Флажок «Больше не показывать» — 18 пт, в отмеченном состоянии фирменный цвет и белая
			// галочка, текст справа от флажка.
			if (!_checkRect.IsEmpty)
				PaintCheck(g);

			// Крестик (×) в шапке закрывает окно.
			var close = P(_closeRect);
			if (_hoverClose)
				Brand.FillRounded(g, close, S(8), _hero ? Color.FromArgb(51, 255, 255, 255) : Brand.Neutral);
			var crossSide = S(CloseGlyph);
			LineIcons.Draw(g, LineIcons.Glyph.X,
				new RectangleF(close.X + (close.Width - crossSide) / 2f, close.Y + (close.Height - crossSide) / 2f,
					crossSide, crossSide),
				_hero ? Color.White : Brand.TextMuted);

			// The pen is placed at Width - 1 and Height - 1 so the 1-pixel border stays inside the
			// window.
			using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
				g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
		}

		private void PaintCheck(System.Drawing.Graphics g)
		{
			var row = P(_checkRowRect);
			var box = P(_checkRect);
			if (_hoverCheck)
				Brand.FillRounded(g, row, S(8), Brand.Neutral);

			// The half-pixel inset puts the 1-pixel outline on whole pixels instead of spreading
			// it across two.
			var boxF = new System.Drawing.RectangleF(box.X + 0.5f, box.Y + 0.5f, box.Width - 1f, box.Height - 1f);
			if (_never)
			{
				Brand.FillRounded(g, boxF, S(4), Brand.Accent);
				// Белая галочка по трём вершинам.
				var galka = boxF.Width / 2f;
				var galkaX = boxF.X + galka;
				var galkaY = boxF.Y + boxF.Height / 2f;
				// The tick thickness is one eighth of the checkbox, but never below 1.6 px.
				using (var tick = new Pen(Color.White, System.Math.Max(1.6f, boxF.Width / 8f)))
				{
					tick.StartCap = LineCap.Round;
					tick.EndCap = LineCap.Round;
					tick.LineJoin = LineJoin.Round;
					g.DrawLines(tick, new[]
					{
						new PointF(galkaX - galka * 0.55f, galkaY + galka * 0.02f),
						new PointF(galkaX - galka * 0.15f, galkaY + galka * 0.42f),
						new PointF(galkaX + galka * 0.58f, galkaY - galka * 0.40f),
					});
				}
			}
			else
			{
				Brand.FillRounded(g, boxF, S(4), Brand.Surface);
				// The outline stays at least 1 px wide and grows with the scale factor.
				Brand.StrokeRounded(g, boxF, S(4), Brand.TextFaint, System.Math.Max(1f, _k));
			}

			TextRenderer.DrawText(g, "Больше не показывать", Brand.FontBody,
				new Rectangle(box.Right + S(8), row.Y, row.Right - box.Right - S(8), row.Height),
				Brand.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
					| TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var onClose = P(_closeRect).Contains(e.Location);
			// Without a checkbox row, hover over that area never triggers.
			var onCheck = !_checkRowRect.IsEmpty && P(_checkRowRect).Contains(e.Location);
			// Repainting happens only when the hover state changes, not on every mouse move.
			if (onClose != _hoverClose || onCheck != _hoverCheck)
			{
				_hoverClose = onClose;
				_hoverCheck = onCheck;
				Cursor = (onClose || onCheck) ? Cursors.Hand : Cursors.Default;
				Invalidate();
			}
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
			if (_hoverClose || _hoverCheck)
			{
				_hoverClose = _hoverCheck = false;
				Cursor = Cursors.Default;
				Invalidate();
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// Only the left button acts. Other buttons neither toggle, close nor drag.
			if (e.Button != MouseButtons.Left) return;
			if (P(_closeRect).Contains(e.Location)) { Close(); return; }
			if (!_checkRowRect.IsEmpty && P(_checkRowRect).Contains(e.Location))
			{
				_never = !_never;
				Invalidate();
				return;
			}
			// Окно без рамки: перетаскивается за тело окна.
			ReleaseCapture();
			SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);   // WM_NCLBUTTONDOWN / HTCAPTION
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// KeyPreview is on, so Escape and Space reach the form even when a button has focus.
			if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; return; }
			// Space toggles the flag only when the checkbox is offered. Otherwise the key goes on
			// to normal handling.
			if (e.KeyCode == Keys.Space && _offersNeverAgain)
			{
				_never = !_never;
				Invalidate();
				e.Handled = true;
				return;
			}
			base.OnKeyDown(e);
		}

		[DllImport("user32.dll")] private static extern bool ReleaseCapture();
		[DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_boldFont.Dispose();
			base.Dispose(disposing);
		}
	}
}
