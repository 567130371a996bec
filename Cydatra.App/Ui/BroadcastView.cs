/*
 * Turns a broadcast notice into interface pieces: palette colors for its tone and for each text
 * span, an icon, a hero flag, styled text runs and a ContentDoc card. Card ties the others
 * together: the notice's spans become runs colored against the main text color, an optional button
 * block is added, and the card tone and id prefix come from the helpers here. The preview builders
 * produce sample notices by parsing fixed JSON through BroadcastNotice.ParseElement. Nothing is
 * cached, and every result comes only from the arguments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Cydatra.App.Content;
using Cydatra.Core;

namespace Cydatra.App.Ui
{
    // Уведомление-рассылка как вид интерфейса: цвета, значок, строки текста и
    // карточка. Класс статический, без состояния.
    internal static class BroadcastView
    {
        // Подписи модального окна объявления — русская локализация проекта.
        public const string CloseLabel = "Закрыть";
        public const string NeverAgainLabel = "Больше не показывать";
        public const string HideLabel = "Скрыть";
        public const string MoreLabel = "Подробнее";

        // Id карточки: «b:» + notice.Id.
        public const string CardPrefix = "b:";
        /// <summary>
        /// Action string on the button block that Card adds, next to the card id built from
        /// CardPrefix.
        /// </summary>
        public const string CardAction = "broadcast";

        // Оттенок span'а → цвет. Для приглушённого span'а оттенок зависит от
        // baseColor — цвета основного текста; без оттенка остаётся baseColor.
        public static Color SpanColor(BroadcastSpanTone tone, Color baseColor)
        {
            switch (tone)
            {
                case BroadcastSpanTone.Accent: return Brand.Accent;
                case BroadcastSpanTone.Success: return Brand.Success;
                case BroadcastSpanTone.Warn: return Brand.Warn;
                case BroadcastSpanTone.Danger: return Brand.Danger;
                case BroadcastSpanTone.Muted:
                    // Compared through ToArgb because Color equality also weighs the named-color
                    // state, so a named and an unnamed color with the same channels would not be
                    // equal. Example: a muted span on Brand.Text becomes TextMuted, while on any
                    // other base, such as text that is already muted, it becomes TextSubtle.
                    return baseColor.ToArgb() == Brand.Text.ToArgb()
                        ? Brand.TextMuted : Brand.TextSubtle;
                // Any tone not listed, including an unset one, keeps the caller's text color.
                default: return baseColor;
            }
        }

        // Тон объявления → главный цвет плашки.
        public static void ToneColors(BroadcastTone tone, out Color fill, out Color fore)
        {
            switch (tone)
            {
                case BroadcastTone.Warn:
                    fill = Brand.WarnSoft; fore = Brand.Warn; break;
                case BroadcastTone.Danger:
                    fill = Brand.DangerSoft; fore = Brand.Danger; break;
                case BroadcastTone.Success:
                    fill = Brand.SuccessSoft; fore = Brand.Success; break;
                // Info and any tone not listed above fall back to the accent pair, with the soft
                // color as fill and the strong accent as foreground.
                default:
                    fill = Brand.AccentSoft; fore = Brand.Accent; break;
            }
        }

        public static LineIcons.Glyph GlyphFor(BroadcastNotice notice)
        {
            // Only a notice whose button opens an offer gets the percent badge. A null notice, a
            // missing button or any other action gets the megaphone.
            if (notice == null || notice.Button == null
                || notice.Button.Action != BroadcastAction.OpenOffer)
                return LineIcons.Glyph.Megaphone;
            return LineIcons.Glyph.BadgePercent;
        }

        public static bool IsHero(BroadcastNotice notice, bool buttonUsable)
        {
            // Every condition must hold: the caller reports the button usable, its action opens an
            // offer, and the tone is Info or Success. A Warn or Danger offer stays a plain notice.
            return notice != null && buttonUsable
                && notice.Button != null
                && notice.Button.Action == BroadcastAction.OpenOffer
                && (notice.Tone == BroadcastTone.Info
                    || notice.Tone == BroadcastTone.Success);
        }

        public static List<RichTextLayout.Run> Runs(BroadcastNotice notice, Color baseColor)
        {
            var runs = new List<RichTextLayout.Run>();
            // A null notice yields an empty list. Spans itself must not be null, since foreach
            // would throw.
            if (notice == null) return runs;
            foreach (BroadcastSpan span in notice.Spans)
                runs.Add(new RichTextLayout.Run(
                    span.Text, span.Bold, SpanColor(span.Tone, baseColor)));
            return runs;
        }

        public static string CardTone(BroadcastNotice notice)
        {
            // notice must not be null. Warn maps to high and Danger to critical whatever Marketing
            // says. Every other tone gives low for marketing notices and normal otherwise, so a
            // marketing Success notice is low.
            switch (notice.Tone)
            {
                case BroadcastTone.Warn:
                    return "high";
                case BroadcastTone.Danger:
                    return "critical";
                default:
                    return notice.Marketing ? "low" : "normal";
            }
        }

        // Кнопка добавляется, только если она пригодна; иначе — только текст.
        public static ContentDoc Card(BroadcastNotice notice, bool buttonUsable)
        {
            var blocks = new List<ContentBlock>();
            // The text block is always present and first. Its runs use Brand.Text as the base, so
            // muted spans turn TextMuted.
            blocks.Add(new ContentBlock
            {
                Kind = ContentBlockKind.Text,
                Id = "text#0",
                Text = notice.PlainText,
                Tone = "normal",
                Runs = Runs(notice, Brand.Text)
            });
            // Needs both the caller's usability flag and an actual button, so a usable flag with
            // no button still yields text only.
            if (buttonUsable && notice.Button != null)
            {
                blocks.Add(new ContentBlock
                {
                    Kind = ContentBlockKind.Button,
                    Id = "button#1",
                    Label = notice.Button.Label,
                    Action = CardAction,
                    Style = "primary"
                });
            }
            // A missing creation time becomes DateTime.MinValue. The card is never dismissible and
            // carries the notice itself as Broadcast.
            return new ContentDoc
            {
                Id = CardPrefix + notice.Id,
                Ver = 1,
                Title = notice.Title,
                Tone = CardTone(notice),
                CreatedAtUtc = notice.CreatedAtUtc ?? DateTime.MinValue,
                Dismissible = false,
                Blocks = blocks,
                Broadcast = notice
            };
        }

        // Заготовки для предпросмотра.

        public static BroadcastNotice PreviewOffer()
        {
            // Sample marketing offer with info tone, modal display, daily repeat, spans in accent
            // and warn tones, and an offer button. The null second argument is passed to
            // ParseElement unchanged.
            return BroadcastNotice.ParseElement(Json.Parse(
"{\"id\":\"n_bc_preview_offer\",\"kind\":\"broadcast\",\"category\":\"marketing\"," +
"\"createdAt\":\"2026-09-29T09:00:00Z\",\"data\":{" +
"\"title\":\"Скидка 50% на год — до конца недели\"," +
"\"spans\":[{\"text\":\"Продлите Cydatra на год \"}," +
"{\"text\":\"вдвое дешевле\",\"tone\":\"accent\",\"bold\":true}," +
"{\"text\":\": все серверы и вся скорость. \"}," +
"{\"text\":\"Акция закончится в пятницу.\",\"tone\":\"warn\"}]," +
"\"tone\":\"info\",\"display\":\"modal\",\"repeat\":\"daily\"," +
"\"button\":{\"label\":\"Забрать скидку\",\"action\":\"offer\",\"campaignId\":\"preview\"}}}"), null);
        }

        public static BroadcastNotice PreviewService()
        {
            // Sample service notice with warn tone, banner display, shown once, with a bold span
            // and a button that opens the plans screen.
            return BroadcastNotice.ParseElement(Json.Parse(
"{\"id\":\"n_bc_preview_works\",\"kind\":\"broadcast\",\"category\":\"service\"," +
"\"createdAt\":\"2026-09-29T08:00:00Z\",\"data\":{" +
"\"title\":\"Плановые работы сегодня вечером\"," +
"\"spans\":[{\"text\":\"С 23:00 до 23:30 по Москве \"}," +
"{\"text\":\"возможны короткие обрывы\",\"bold\":true}," +
"{\"text\":\". Программа переподключится сама — ничего делать не нужно.\"}]," +
"\"tone\":\"warn\",\"display\":\"banner\",\"repeat\":\"once\"," +
"\"button\":{\"label\":\"Открыть тарифы\",\"action\":\"open\",\"screen\":\"plans\"}}}"), null);
        }
    }
}
