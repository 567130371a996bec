namespace Cydatra.Core
{
    /// <summary>Оформление частей акции от сервера. Пустая часть — оформление по умолчанию.</summary>
    public sealed class QuestStyle
    {
        public QuestStyle()
        {
            Title = new QuestPartStyle();
            Reward = new QuestPartStyle();
            Intro = new QuestPartStyle();
            Task = new QuestPartStyle();
        }

        public QuestPartStyle Title { get; set; }
        public QuestPartStyle Reward { get; set; }
        public QuestPartStyle Intro { get; set; }
        public QuestPartStyle Task { get; set; }
    }

    /// <summary>
    /// Оформление одной части. Цвета — <c>0xRRGGBB</c>, -1 — цвета нет;
    /// <see cref="Scale"/> 0 — множителя нет.
    /// </summary>
    public sealed class QuestPartStyle
    {
        public QuestPartStyle()
        {
            // -1 rather than 0 marks "no color", because 0 is a real color (0x000000).
            Color = -1;
            Bg = -1;
            Accent = -1;
        }

        public int Color { get; set; }
        public int Bg { get; set; }
        public int Accent { get; set; }
        public QuestTextSize Size { get; set; }
        /// <summary>
        /// 0 or any non-positive value means no multiplier. The parser keeps set values within
        /// 0.8…1.6.
        /// </summary>
        public double Scale { get; set; }
        public QuestWeight Weight { get; set; }
        public QuestAlign Align { get; set; }

        /// <summary>Ничего не задано: часть рисуется как обычно.</summary>
        public bool IsEmpty
        {
            get
            {
                // This has to list every property. If a new one is added but not checked here, a
                // part that uses it would be drawn with the default style.
                return Color == -1 && Bg == -1 && Accent == -1
                    && Size == QuestTextSize.None
                    && Scale <= 0
                    && Weight == QuestWeight.None
                    && Align == QuestAlign.None;
            }
        }
    }

    /// <summary>Кнопки участия: «Начать» и «Отправить»; null — кнопка по умолчанию.</summary>
    public sealed class QuestCta
    {
        public QuestCtaStyle Start { get; set; }
        public QuestCtaStyle Submit { get; set; }
    }

    /// <summary>
    /// Вид кнопки участия. Цвета — <c>0xRRGGBB</c>, -1 — цвета нет;
    /// <see cref="Repeat"/>: 0 — без анимации, -1 — бесконечно.
    /// </summary>
    public sealed class QuestCtaStyle
    {
        /// <summary>
        /// Durations of one animation cycle in milliseconds, chosen by Speed.
        /// </summary>
        private const int SlowPeriodMs = 2400;
        private const int NormalPeriodMs = 1600;
        private const int FastPeriodMs = 1000;

        public QuestCtaStyle()
        {
            // -1 colors, Filled and Md match what the parser gives for missing values, so a button
            // with nothing set passes IsEmpty.
            Bg = -1;
            Fg = -1;
            Kind = QuestCtaKind.Filled;
            Size = QuestCtaSize.Md;
            Anim = QuestAnim.None;
            Speed = QuestAnimSpeed.Normal;
        }

        public string Text { get; set; }
        public int Bg { get; set; }
        public int Fg { get; set; }
        public QuestCtaKind Kind { get; set; }
        public QuestCtaSize Size { get; set; }
        public QuestAnim Anim { get; set; }
        public QuestAnimSpeed Speed { get; set; }
        public int Repeat { get; set; }

        /// <summary>Длительность одного такта анимации по её скорости.</summary>
        public int PeriodMs
        {
            get
            {
                switch (Speed)
                {
                    case QuestAnimSpeed.Slow: return SlowPeriodMs;
                    case QuestAnimSpeed.Fast: return FastPeriodMs;
                    // Normal and any value outside the enum both get the normal period.
                    default: return NormalPeriodMs;
                }
            }
        }

        /// <summary>Сервер не задал ничего, что отличало бы кнопку от обычной.</summary>
        public bool IsEmpty
        {
            get
            {
                // An animation with Repeat 0 never plays, so it does not make the button differ
                // from the default. Speed is not checked for the same reason.
                return Text == null && Bg == -1 && Fg == -1
                    && Kind == QuestCtaKind.Filled
                    && Size == QuestCtaSize.Md
                    && (Anim == QuestAnim.None || Repeat == 0);
            }
        }
    }
}
