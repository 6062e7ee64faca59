using System;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The saved text of a keep-stock book: "ks1" then one "item:target:method" an order, each
    /// after a '|'. An empty text is an empty book; any other text that does not read back whole
    /// (another version, a bad entry) is refused, so a foreign save is never half read.
    /// </summary>
    public static class KeepStockCodec
    {
        private const string Version = "ks1";

        public static string Encode(KeepStockBook book)
        {
            string text = Version;
            if (book == null) return text;
            foreach (KeepStockOrder o in book.Orders)
                text += "|" + o.Item + ":" + o.Target.ToString(CultureInfo.InvariantCulture) + ":" + ((byte)o.Method).ToString(CultureInfo.InvariantCulture);
            return text;
        }

        public static bool TryDecode(string text, out KeepStockBook book)
        {
            book = new KeepStockBook();
            if (string.IsNullOrEmpty(text)) return true;
            string[] parts = text.Split('|');
            if (parts[0] != Version) return false;
            var read = new KeepStockBook();
            for (int i = 1; i < parts.Length; i++)
            {
                string[] f = parts[i].Split(':');
                if (f.Length != 3 || f[0].Length == 0
                    || !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int target)
                    || !byte.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out byte method)
                    || !Enum.IsDefined(typeof(KeepStockMethod), method)
                    || read.Set(f[0], target, (KeepStockMethod)method) != KeepStockSetResult.Added)
                    return false;
            }
            book = read;
            return true;
        }
    }
}
