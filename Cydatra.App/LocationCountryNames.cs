/*
 * Maps two-letter country codes to Russian names, and turns Russian or English country names typed
 * by a user back into codes, using one fixed table whose rows hold a code, a Russian name and an
 * English name. Every member walks that table from the first row, so lookups take time linear in
 * the row count, and row order decides both listing order and which match wins. All members are
 * static, and none of them changes the table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Cydatra.App
{
    /// <summary>
    /// ISO 3166-1 alpha-2 code → Russian country name, and back, with English names
    /// accepted as input too.
    /// </summary>
    internal static class LocationCountryNames
    {
        // Table order is the order codes and suggestions are listed in, and the first row
        // that matches wins.
        private static readonly string[,] Table = new string[,]
        {
            {"de","Германия","Germany"},
            {"nl","Нидерланды","Netherlands"},
            {"fi","Финляндия","Finland"},
            {"se","Швеция","Sweden"},
            {"no","Норвегия","Norway"},
            {"dk","Дания","Denmark"},
            {"fr","Франция","France"},
            {"gb","Великобритания","United Kingdom"},
            {"ie","Ирландия","Ireland"},
            {"es","Испания","Spain"},
            {"pt","Португалия","Portugal"},
            {"it","Италия","Italy"},
            {"ch","Швейцария","Switzerland"},
            {"at","Австрия","Austria"},
            {"be","Бельгия","Belgium"},
            {"lu","Люксембург","Luxembourg"},
            {"pl","Польша","Poland"},
            {"cz","Чехия","Czechia"},
            {"sk","Словакия","Slovakia"},
            {"hu","Венгрия","Hungary"},
            {"ro","Румыния","Romania"},
            {"bg","Болгария","Bulgaria"},
            {"gr","Греция","Greece"},
            {"ee","Эстония","Estonia"},
            {"lv","Латвия","Latvia"},
            {"lt","Литва","Lithuania"},
            {"md","Молдова","Moldova"},
            {"rs","Сербия","Serbia"},
            {"hr","Хорватия","Croatia"},
            {"si","Словения","Slovenia"},
            {"cy","Кипр","Cyprus"},
            {"is","Исландия","Iceland"},
            {"mt","Мальта","Malta"},
            {"ua","Украина","Ukraine"},
            {"by","Беларусь","Belarus"},
            {"ru","Россия","Russia"},
            {"ge","Грузия","Georgia"},
            {"am","Армения","Armenia"},
            {"az","Азербайджан","Azerbaijan"},
            {"tr","Турция","Türkiye"},
            {"kz","Казахстан","Kazakhstan"},
            {"kg","Киргизия","Kyrgyzstan"},
            {"uz","Узбекистан","Uzbekistan"},
            {"ae","ОАЭ","UAE"},
            {"il","Израиль","Israel"},
            {"in","Индия","India"},
            {"sg","Сингапур","Singapore"},
            {"jp","Япония","Japan"},
            {"kr","Южная Корея","South Korea"},
            {"hk","Гонконг","Hong Kong"},
            {"tw","Тайвань","Taiwan"},
            {"th","Таиланд","Thailand"},
            {"vn","Вьетнам","Vietnam"},
            {"my","Малайзия","Malaysia"},
            {"id","Индонезия","Indonesia"},
            {"ph","Филиппины","Philippines"},
            {"sa","Саудовская Аравия","Saudi Arabia"},
            {"qa","Катар","Qatar"},
            {"us","США","United States"},
            {"ca","Канада","Canada"},
            {"mx","Мексика","Mexico"},
            {"br","Бразилия","Brazil"},
            {"ar","Аргентина","Argentina"},
            {"cl","Чили","Chile"},
            {"co","Колумбия","Colombia"},
            {"au","Австралия","Australia"},
            {"nz","Новая Зеландия","New Zealand"},
            {"za","ЮАР","South Africa"}
        };

        public static int Count
        {
            // Number of table rows, which is also how many codes Codes yields.
            get { return Table.GetLength(0); }
        }

        public static IEnumerable<string> Codes
        {
            // Lazy iterator: each enumeration walks the table again in row order and yields only
            // the first column.
            get { for (int i = 0; i < Table.GetLength(0); i++) { yield return Table[i, 0]; } }
        }

        public static string[] Suggestions
        {
            get
            {
                // Builds a fresh array on each call, holding the Russian name and then the English
                // name for every row, so the result has twice Count entries and begins with the
                // German pair.
                List<string> list = new List<string>();
                for (int i = 0; i < Table.GetLength(0); i++)
                {
                    list.Add(Table[i, 1]);
                    list.Add(Table[i, 2]);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// The code a piece of user text means: a country name in Russian or English.
        /// <c>null</c> for anything unrecognised.
        /// </summary>
        public static string CodeOf(string text)
        {
            // Collapses each whitespace run to one space and trims, so "  United   Kingdom "
            // becomes "United Kingdom"; null input becomes empty and is rejected below.
            string t = Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
            if (t.Length == 0)
            {
                return null;
            }
            for (int i = 0; i < Table.GetLength(0); i++)
            {
                // Russian names compare case-insensitively under the current culture, English ones
                // ordinally ignoring case, so "russia" matches row ru; the first matching row
                // returns, so a duplicated name would resolve to the earlier row.
                if (string.Equals(Table[i, 1], t, StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(Table[i, 2], t, StringComparison.OrdinalIgnoreCase))
                {
                    return Table[i, 0];
                }
            }
            return null;
        }

        public static string NameOf(string code)
        {
            for (int i = 0; i < Table.GetLength(0); i++)
            {
                // Exact ordinal match, so "DE" or a padded code finds nothing and yields null, as
                // does null input.
                if (Table[i, 0] == code)
                {
                    // Returns only the Russian name; the English column is never handed back here.
                    return Table[i, 1];
                }
            }
            return null;
        }
    }
}
