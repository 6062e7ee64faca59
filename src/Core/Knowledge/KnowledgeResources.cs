/*
 * Reads embedded knowledge blobs from an assembly. Resource names must start with the prefix and
 * end with the suffix. They are taken in ordinal name order up to the maximum count. Resources
 * that are empty, over the size limit, short-read or fail with the listed I/O errors are skipped,
 * so callers get only complete byte arrays.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    public static class KnowledgeResources
    {
        public const string DefaultPrefix = "Altarex.LivingCompanion.Knowledge.";
        public const string DefaultSuffix = ".lckb";
        public const int DefaultMaximum = 4;
        /// <summary>
        /// 32 MiB (32 × 1024 × 1024), which also keeps the later cast of the stream length to int
        /// in range.
        /// </summary>
        private const long MaximumResourceBytes = 33554432L;

        public static IReadOnlyList<byte[]> ReadAll(
            Assembly assembly, string prefix = DefaultPrefix,
            string suffix = DefaultSuffix, int maximum = DefaultMaximum)
        {
            var result = new List<byte[]>();
            // A null assembly, or one whose resource names cannot be listed, gives an empty list
            // rather than an exception.
            if (assembly == null) return result;
            string[] names;
            try { names = assembly.GetManifestResourceNames(); }
            catch (Exception e)
                when (e is NotSupportedException || e is IOException || e is BadImageFormatException)
            { return result; }
            // Sorting ordinally makes the choice of which resources fill the maximum independent
            // of manifest order.
            foreach (string name in names.OrderBy(n => n, StringComparer.Ordinal))
            {
                if (!name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (!name.EndsWith(suffix, StringComparison.Ordinal)) continue;
                // The cap is checked only after the name filters, so non-matching resources never
                // count toward it.
                if (result.Count >= maximum) break;
                try
                {
                    using (Stream s = assembly.GetManifestResourceStream(name))
                    {
                        if (s == null || s.Length <= 0 || s.Length > MaximumResourceBytes) continue;
                        var data = new byte[(int)s.Length];
                        int n = 0;
                        // Read may return fewer bytes than requested, so it loops until the buffer
                        // is full or the stream ends.
                        while (n < data.Length)
                        {
                            int r = s.Read(data, n, data.Length - n);
                            if (r <= 0) break;
                            n += r;
                        }
                        // A stream that ends early is dropped, not returned partially filled.
                        if (n == data.Length) result.Add(data);
                    }
                }
                catch (Exception e)
                    when (e is IOException || e is NotSupportedException
                        || e is UnauthorizedAccessException || e is OutOfMemoryException)
                { continue; }
            }
            return result;
        }
    }
}
