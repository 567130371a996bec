using System;
using System.Collections;
using System.Collections.Generic;
using QRCoder;
using QRCoder.Exceptions;

namespace Cydatra.App.Ui
{
    /// <summary>
    /// QR-код ссылки для <see cref="QrView"/>: матрица модулей без тихой зоны (её рисует
    /// сама рамка). Кодирование — QRCodeGenerator из QRCoder, уровень коррекции M.
    /// </summary>
    internal static class QrCode
    {
        /// <summary>
        /// Закодировать <paramref name="data"/>. <paramref name="modules"/>[x, y] — тёмный модуль
        /// в столбце x строки y, матрица квадратная. False (и null) — данных нет или они не
        /// помещаются в QR-код.
        /// </summary>
        public static bool TryEncode(string data, out bool[,] modules)
        {
            modules = null;
            // Null or empty data fails before a generator is created. The out value stays null on
            // every false return.
            if (string.IsNullOrEmpty(data)) return false;
            try
            {
                using (var generator = new QRCodeGenerator())
                using (QRCodeData code = generator.CreateQrCode(data, QRCodeGenerator.ECCLevel.M))
                {
                    modules = Trim(code);
                    return modules != null;
                }
            }
            catch (DataTooLongException)
            {
                // Data that exceeds QR capacity is reported as false instead of being thrown.
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Матрица QRCoder идёт с тихой зоной по краям: срезаем её до самого кода.</summary>
        private static bool[,] Trim(QRCodeData code)
        {
            List<BitArray> rows = code.ModuleMatrix;
            if (rows == null || rows.Count == 0) return null;
            // Версия v — сторона 17 + 4v модулей; всё сверх неё — тихая зона поровну по краям.
            int side = 17 + 4 * code.Version;
            // The whole matrix is kept untrimmed if the version is unknown, the code would not
            // fit, or the margin cannot split evenly. Example: version 2 gives side 25, and a
            // 33-row matrix then gives offset 4.
            if (code.Version < 1 || side > rows.Count || (rows.Count - side) % 2 != 0) side = rows.Count;
            int offset = (rows.Count - side) / 2;
            var modules = new bool[side, side];
            for (int y = 0; y < side; y++)
            {
                BitArray row = rows[y + offset];
                // A row too short for the square makes the encode fail instead of throwing.
                if (row == null || row.Length < offset + side) return null;
                for (int x = 0; x < side; x++)
                    modules[x, y] = row[x + offset];
            }
            return modules;
        }
    }
}
