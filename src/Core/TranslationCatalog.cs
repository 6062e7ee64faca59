/*
 * Returns Russian or English text for a key, taken from built-in defaults that are registered on
 * each Text or Format call, optionally replaced by overrides loaded from a translation file. An
 * override is used only when its key is valid and its {N} set matches the built-in text of the
 * selected language; otherwise the built-in text is returned. Files are read by a strict
 * single-pass JSON reader and vetted by a trial install into a throwaway catalog. They are written
 * back sorted by key under the same byte ceiling. Problems with defaults are collected in three
 * key sets and reported once per kind through Warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

// Схема файла перевода: { "schema": 1, "language": "ru"|"en", "entries":[{ "key": ..., "value": ... }] }.
public sealed class TranslationCatalog
{
    /// <summary>
    /// 1,572,864 bytes of UTF-8, checked both when reading and when writing a document.
    /// </summary>
    public const int MaximumFileBytes = 1024 * 1024 + 512 * 1024;
    /// <summary>
    /// Caps document entries, registered defaults and each problem-key set alike.
    /// </summary>
    public const int MaximumEntries = 12288;
    public const int MaximumKeyCharacters = 80;
    public const int MaximumValueCharacters = 1024;

    /// <summary>
    /// Replaced as a whole by TryInstallOverrides and never edited entry by entry.
    /// </summary>
    private readonly Dictionary<string, string> overrides = new(StringComparer.Ordinal);

    /// <summary>
    /// Starts as "en" until SelectLanguage runs; ResolveLanguage only ever yields "ru" or "en".
    /// </summary>
    public string Language { get; private set; } = "en";
    public int OverrideCount => overrides.Count;
    // Здешние типовые фразы (RU/EN); нет в файле перевода — остаётся здешний текст.
    // Каждый вид проблемы с ключом — одно предупреждение.
    private readonly Dictionary<string, (string Ru, string En)> defaults = new(StringComparer.Ordinal);
    /// <summary>
    /// The sets hold keys as Note stores them, cut to 80 characters with control characters
    /// replaced. The counts are therefore distinct cleaned keys, not the number of calls.
    /// </summary>
    private readonly HashSet<string> droppedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> rejectedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> conflictKeys = new(StringComparer.Ordinal);
    public int DefaultCount => defaults.Count;
    public int DroppedDefaultCount => droppedKeys.Count;
    public int RejectedDefaultCount => rejectedKeys.Count;
    public int ConflictingDefaultCount => conflictKeys.Count;
    public IReadOnlyCollection<string> DroppedDefaultKeys => droppedKeys;
    public IReadOnlyCollection<string> RejectedDefaultKeys => rejectedKeys;
    public IReadOnlyCollection<string> ConflictingDefaultKeys => conflictKeys;
    /// <summary>
    /// Exceptions thrown by this handler are swallowed in Note.
    /// </summary>
    public Action<string>? Warning { get; set; }

    /// <summary>
    /// The order of checks matters: validity first, then a known key, then capacity. A key already
    /// held is therefore never counted as dropped, even when the catalog is full.
    /// </summary>
    public void RegisterDefaults(string key, string ru, string en)
    {
        // Тот же контракт, что у перевода по файлу: граница длины, чистые символы и
        // одинаковый {N}-состав обоих языков.
        if (!ValidKey(key) || !ValidValue(ru) || !ValidValue(en)
            || !TrySignature(ru, out var ruSignature) || !TrySignature(en, out var enSignature)
            || ruSignature != enSignature)
        {
            // A null key fails ValidKey and is recorded as "<null>".
            Note(rejectedKeys, key, "was rejected (invalid key, value or placeholders)");
            return;
        }

        if (defaults.TryGetValue(key, out var known))
        {
            // Повтор с тем же текстом молчит; повтор с другим — только предупреждение,
            // первый текст сохраняется.
            if (!string.Equals(known.Ru, ru, StringComparison.Ordinal)
                || !string.Equals(known.En, en, StringComparison.Ordinal))
            {
                Note(conflictKeys, key, "was registered again with different text; the first text is kept");
            }
            return;
        }

        // Once 12288 defaults are held, new keys are only counted; Text still returns their
        // fallback text.
        if (defaults.Count >= MaximumEntries)
        {
            Note(droppedKeys, key, "was dropped because the catalog holds " + MaximumEntries + " entries");
            return;
        }

        defaults.Add(key, (ru, en));
    }

    // Каждый вид проблемы — ровно одно предупреждение (самый первый случай);
    // символы управления в записанном ключе заменяются на '?'.
    private void Note(HashSet<string> seen, string key, string what)
    {
        // Trimming to 80 characters bounds what goes into the warning and into the set.
        var safeKey = key == null ? "<null>" : key.Length > MaximumKeyCharacters ? key[..MaximumKeyCharacters] : key;
        if (safeKey.Any(char.IsControl))
        {
            safeKey = new string(safeKey.Select(c => char.IsControl(c) ? '?' : c).ToArray());
        }
        // This is read before the Add, so only the very first note in each set raises a warning.
        // Later ones grow the set silently.
        bool firstOfItsKind = seen.Count == 0;
        // Keeps each problem set within the same ceiling as the catalog.
        if (seen.Count < MaximumEntries)
        {
            seen.Add(safeKey);
        }
        if (firstOfItsKind)
        {
            // A throwing Warning handler cannot break registration or the Text call behind it.
            try
            {
                Warning?.Invoke("Living Companion translation default '" + safeKey + "' " + what
                    + "; further cases of this kind are only counted.");
            }
            catch (Exception)
            {
            }
        }
    }

    // Шаблон для владельца: все известные здешние типовые фразы выбранного языка (ключ +
    // готовый текст). Наложенные по файлу переводы в шаблон не входят.
    public IReadOnlyList<TranslationEntry> Template(string language)
        => defaults.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => new TranslationEntry(p.Key, language == "ru" ? p.Value.Ru : p.Value.En)).ToArray();

    /// <summary>
    /// Registering on every call is what fills defaults and, through them, Template.
    /// </summary>
    public string Text(string key, string ru, string en)
    {
        RegisterDefaults(key, ru, en);
        var fallback = Language == "ru" ? ru : en;
        // RegisterDefaults has already rejected a null text, but the fallback is still used; ""
        // stands in so TrySignature can succeed with an empty set.
        fallback ??= "";
        // Example: the fallback "walking to {0}, {1} m left" has signature "0,1". An override
        // "идёт к {0}" has signature "0", so the fallback is returned. Only the selected language
        // is compared, so an override still works for a key whose defaults were rejected.
        if (!ValidKey(key) || !TrySignature(fallback, out var fallbackSignature)
            || !overrides.TryGetValue(key, out var translated) || translated == null
            || !TrySignature(translated, out var translatedSignature) || translatedSignature != fallbackSignature)
        {
            return fallback;
        }
        return translated;
    }

    /// <summary>
    /// Tries the chosen text first, then the built-in text with the same arguments, and finally the
    /// built-in text unformatted. For example, a slot {2} with only two arguments raises
    /// FormatException and moves to the next step.
    /// </summary>
    public string Format(string key, string ru, string en, params object[] arguments)
    {
        var format = Text(key, ru, en);
        var fallback = Language == "ru" ? ru : en;
        // A null params array formats as if no arguments were given.
        var values = arguments ?? Array.Empty<object>();
        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, values);
        }
        catch (FormatException)
        {
            try
            {
                return string.Format(CultureInfo.InvariantCulture, fallback, values);
            }
            catch (FormatException)
            {
                return fallback;
            }
        }
    }

    /// <summary>
    /// Keys start with a to z and continue with a to z, 0 to 9, '_', '.' or '-', up to 80
    /// characters. "tradetrip.home_start" passes; "Tradetrip.go" and "1key" fail.
    /// </summary>
    public static bool ValidKey(string key)
    {
        if (string.IsNullOrEmpty(key) || key.Length > MaximumKeyCharacters || key[0] is < 'a' or > 'z')
        {
            return false;
        }

        foreach (var character in key)
        {
            if (character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '.' or '-'))
            {
                return false;
            }
        }
        return true;
    }

    // Перевод — непустой текст до 1024 знаков, не больше 15 переносов строк, без прочих
    // управляющих символов и без непарных суррогатов.
    public static bool ValidValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumValueCharacters)
        {
            return false;
        }

        var lineBreaks = 0;
        for (int index = 0; index < value.Length; index++)
        {
            char current = value[index];
            // Up to 15 '\n' are allowed. '\r' and '\t' are control characters and are rejected, so
            // CRLF text fails even though ReadString decodes \r.
            if (current == '\n')
            {
                if (++lineBreaks > 15)
                {
                    return false;
                }
                continue;
            }
            if (char.IsControl(current))
            {
                return false;
            }
            // A high surrogate must be followed directly by a low one; the pair is skipped as a
            // unit.
            if (char.IsHighSurrogate(current))
            {
                if (++index >= value.Length || !char.IsLowSurrogate(value[index]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(current))
            {
                return false;
            }
        }
        return true;
    }

    // Состав {N} текста ('{{'/'}}' — буквальные скобки, не аргумент; N от 0 до 31).
    public static bool TrySignature(string? text, out string signature)
    {
        signature = "";
        if (text == null)
        {
            return false;
        }

        var arguments = new HashSet<int>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('{' or '}'))
            {
                continue;
            }
            char c = text[i];
            // A doubled brace is a literal, so "{{0}}" has no argument and signature "".
            if (i + 1 < text.Length && text[i + 1] == c)
            {
                i++;
                continue;
            }
            // A lone '}' would make string.Format fail, so it fails here too.
            if (c == '}')
            {
                return false;
            }

            int end = text.IndexOf('}', i + 1);
            // The closing brace must be 2 or 3 characters on, allowing 1 or 2 digits. Alignment or
            // format parts like "{0,5}" or "{0:N}" therefore fail on the digit check.
            if (end < 0 || end - i < 2 || end - i > 3)
            {
                return false;
            }

            var number = 0;
            for (int j = i + 1; j < end; j++)
            {
                if (text[j] is < '0' or > '9')
                {
                    return false;
                }
                number = number * 10 + (text[j] - '0');
            }
            // Rejects numbers above 31 and leading zeros such as "{05}" or "{00}".
            if (number > 31 || (end - i > 2 && text[i + 1] == '0'))
            {
                return false;
            }

            // It is a set, so "{1} of {0}{1}" yields "0,1"; repetitions and order do not affect
            // the signature.
            arguments.Add(number);
            i = end;
        }

        signature = string.Join(",", arguments.OrderBy(static index => index)
            .Select(static index => index.ToString(CultureInfo.InvariantCulture)));
        return true;
    }

    // Отказ документа целиком (лимиты размера/числа/длины, шаблон, дубликат) — без применения
    // какой-либо записи. Разбор — однопроходный приёмник ниже.
    public static bool TryParseDocument(string? json,
        out IReadOnlyList<TranslationEntry> entries,
        out string declaredLanguage,
        out string error)
    {
        entries = Array.Empty<TranslationEntry>();
        declaredLanguage = "";
        error = "";
        try
        {
            // The throwing encoder makes a lone surrogate raise EncoderFallbackException, an
            // ArgumentException that the catch below turns into a false result.
            if (json == null || new UTF8Encoding(false, true).GetByteCount(json) > MaximumFileBytes)
            {
                throw new FormatException("Translation document exceeds its budget");
            }

            var reader = new TranslationDocumentReader(json);
            var parsed = reader.Read(out declaredLanguage);

            // Проверка записей пробным приёмом в отдельный каталог.
            var probe = new TranslationCatalog();
            // A fresh catalog runs the same per-entry rules as a real install without touching
            // this one's overrides.
            if (!probe.TryInstallOverrides(parsed, out error))
            {
                return false;
            }

            entries = parsed;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            error = ex.Message;
            entries = Array.Empty<TranslationEntry>();
            declaredLanguage = "";
            return false;
        }
    }

    // Запись документа с потолком в MaximumFileBytes байт UTF-8: при превышении — отказ.
    public static bool TryWriteDocument(string? language, IEnumerable<TranslationEntry>? entries,
        out string json, out string error)
    {
        json = "";
        error = "";
        // Only "ru" and "en" are written, which also lets language go into the header without
        // escaping.
        if (language != "ru" && language != "en")
        {
            error = "Unknown translation document language";
            return false;
        }
        if (entries == null)
        {
            error = "Missing translation entries array";
            return false;
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Duplicates fail the write rather than being merged; the rules match
            // TryInstallOverrides.
            if (entry == null || !ValidKey(entry.Key) || !ValidValue(entry.Value)
                || !TrySignature(entry.Value, out _) || values.Count >= MaximumEntries || values.ContainsKey(entry.Key))
            {
                error = "Invalid, duplicate or excessive translation entry";
                return false;
            }
            values.Add(entry.Key, entry.Value);
        }

        // Размер считается побайтно по мере сборки документа.
        var budget = new UTF8Encoding(false, true);
        var builder = new StringBuilder("{\"schema\":1,\"language\":\"" + language + "\",\"entries\":[");
        // The 2 bytes reserve room for the closing "]}" before any entry is counted.
        int size = budget.GetByteCount(builder.ToString()) + 2;  // + "]}"
        bool first = true;
        foreach (var pair in values.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            var entryBuilder = new StringBuilder(first ? "{\"key\":" : ",{\"key\":");
            AppendJsonString(entryBuilder, pair.Key);
            entryBuilder.Append(",\"value\":");
            AppendJsonString(entryBuilder, pair.Value);
            entryBuilder.Append('}');
            var entryText = entryBuilder.ToString();
            size += budget.GetByteCount(entryText);
            // The running total is checked before the entry is appended, so a failure leaves no
            // partial document in json.
            if (size > MaximumFileBytes)
            {
                error = "Translation document exceeds its byte budget";
                return false;
            }
            builder.Append(entryText);
            first = false;
        }
        builder.Append("]}");
        json = builder.ToString();
        return true;
    }

    // '"', '\' и перенос строки экранируются; прочие символы пишутся буквально.
    private static void AppendJsonString(StringBuilder writer, string value)
    {
        writer.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': writer.Append("\\\""); break;
                case '\\': writer.Append("\\\\"); break;
                case '\n': writer.Append("\\n"); break;
                default: writer.Append(character); break;
            }
        }
        writer.Append('"');
    }

    public void ClearOverrides() => overrides.Clear();

    // Приём документа: недопустимая запись или дубликат ключа — отказ всего документа
    // без применения какой-либо записи.
    public bool TryInstallOverrides(IEnumerable<TranslationEntry>? entries, out string error)
    {
        error = "";
        if (entries == null) { error = "Missing translation entries array"; return false; }
        // The whole document is checked into a new dictionary first, so a failure leaves the
        // current overrides untouched.
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry == null || !ValidKey(entry.Key) || !ValidValue(entry.Value)
                || !TrySignature(entry.Value, out _) || next.Count >= MaximumEntries || next.ContainsKey(entry.Key))
            {
                error = "Invalid, duplicate or excessive translation entry";
                return false;
            }
            next.Add(entry.Key, entry.Value);
        }

        // Replacement happens only after every entry passed; keys missing from the new document
        // lose their override.
        overrides.Clear();
        foreach (var pair in next)
        {
            overrides.Add(pair.Key, pair.Value);
        }
        return true;
    }

    public static string ResolveLanguage(string? configured, string? observedGameLanguage)
    {
        // Case and outer spaces are ignored ("RU " becomes "ru"). Any other value, including
        // "auto", empty or "de", defers to the game language.
        var preference = (configured ?? "auto").Trim().ToLowerInvariant();
        if (preference is "ru" or "en") return preference;

        var game = (observedGameLanguage ?? "").Trim().ToLowerInvariant();
        // Example: "Russian" or "ru-RU" give "ru"; "German" or null give "en".
        return game is "russian" or "русский" or "ru" or "ru-ru" ? "ru" : "en";
    }

    public void SelectLanguage(string? configured, string? observedGameLanguage)
    {
        Language = ResolveLanguage(configured, observedGameLanguage);
    }

    // Однопроходный приёмник схемы файла перевода: точный состав свойств и записей,
    // повторы и пропуски — отказ целиком.
    private sealed class TranslationDocumentReader
    {
        private readonly string source;
        private int position;

        internal TranslationDocumentReader(string source) { this.source = source; }

        /// <summary>
        /// Properties may come in any order, each at most once. Only entries is required: schema
        /// and language may be absent, in which case language stays "".
        /// </summary>
        internal IReadOnlyList<TranslationEntry> Read(out string language)
        {
            language = "";
            List<TranslationEntry>? entries = null;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Expect('{');
            while (true)
            {
                if (Peek('}')) break;
                var name = ReadString();
                if (!seen.Add(name)) throw new FormatException("Duplicate translation document property");
                Expect(':');
                switch (name)
                {
                    case "entries": entries = ReadEntries(); break;
                    case "language":
                        language = ReadString();
                        if (language != "ru" && language != "en") throw new FormatException("Unknown translation document language");
                        break;
                    // Only the single character 1 is accepted; "10" fails later at the
                    // closing-brace check.
                    case "schema": Expect('1'); break;
                    default: throw new FormatException("Unknown translation document property");
                }
                if (Take(',')) { if (Peek('}')) throw new FormatException("Trailing document comma"); continue; }
                break;
            }
            Expect('}');
            Space();
            // Whitespace after the final brace is allowed; any other content is rejected, as is
            // "{}" without entries.
            if (position != source.Length || entries == null) throw new FormatException("Missing entries or trailing translation content");
            return entries;
        }

        private List<TranslationEntry> ReadEntries()
        {
            var entries = new List<TranslationEntry>();
            Expect('[');
            // An empty array is accepted and installs no overrides.
            if (Take(']')) return entries;
            while (true)
            {
                // Checked before each entry, so 12288 entries pass and the 12289th throws.
                if (entries.Count >= TranslationCatalog.MaximumEntries) throw new FormatException("Too many translation entries");
                Expect('{');
                string? key = null, value = null;
                var names = new HashSet<string>(StringComparer.Ordinal);
                while (true)
                {
                    var name = ReadString();
                    if (!names.Add(name)) throw new FormatException("Duplicate translation entry property");
                    Expect(':');
                    if (name == "key") key = ReadString();
                    else if (name == "value") value = ReadString();
                    else throw new FormatException("Unknown translation entry property");
                    if (Take(',')) { if (Peek('}')) throw new FormatException("Trailing entry comma"); continue; }
                    break;
                }
                Expect('}');
                // Both properties are required in each entry; their order is free.
                if (key == null || value == null) throw new FormatException("Translation entry has no key/value");
                entries.Add(new TranslationEntry(key, value));
                if (Take(',')) { if (Peek(']')) throw new FormatException("Trailing entries comma"); continue; }
                break;
            }
            Expect(']');
            return entries;
        }

        /// <summary>
        /// Property names and keys share the 1024-character cap with values.
        /// </summary>
        private string ReadString()
        {
            Expect('"');
            var value = new StringBuilder();
            while (position < source.Length)
            {
                var character = source[position++];
                if (character == '"') return value.ToString();
                if (character < ' ') throw new FormatException("Unescaped translation control character");
                if (character == '\\')
                {
                    if (position >= source.Length) throw new FormatException("Incomplete translation escape");
                    var escaped = source[position++];
                    switch (escaped)
                    {
                        case '"': case '/': case '\\': character = escaped; break;
                        case 'n': character = '\n'; break;
                        case 'r': character = '\r'; break;
                        case 't': character = '\t'; break;
                        case 'b': character = '\b'; break;
                        case 'f': character = '\f'; break;
                        case 'u':
                            if (position + 4 > source.Length) throw new FormatException("Incomplete Unicode escape");
                            if (!ushort.TryParse(source.Substring(position, 4), NumberStyles.AllowHexSpecifier,
                                CultureInfo.InvariantCulture, out var unicode))
                            {
                                throw new FormatException("Invalid Unicode escape");
                            }
                            character = (char)unicode;
                            position += 4;
                            break;
                        default: throw new FormatException("Unknown translation escape");
                    }
                }
                value.Append(character);
                if (value.Length > TranslationCatalog.MaximumValueCharacters) throw new FormatException("Translation string exceeds its budget");
            }
            throw new FormatException("Unterminated translation string");
        }

        /// <summary>
        /// Skips only the four JSON whitespace characters.
        /// </summary>
        private void Space()
        {
            while (position < source.Length && (source[position] is ' ' or '\t' or '\r' or '\n')) position++;
        }

        /// <summary>
        /// Skips whitespace and then looks at the next character without consuming it.
        /// </summary>
        private bool Peek(char character)
        {
            Space();
            return position < source.Length && source[position] == character;
        }

        private bool Take(char character)
        {
            if (!Peek(character)) return false;
            position++;
            return true;
        }

        /// <summary>
        /// Any structural mismatch raises the same message, which TryParseDocument reports as the
        /// error.
        /// </summary>
        private void Expect(char character) { if (!Take(character)) throw new FormatException("Invalid translation JSON shape"); }
    }
}

/// <summary>
/// The constructor checks nothing and accepts nulls; validation happens in TryInstallOverrides and
/// TryWriteDocument.
/// </summary>
public sealed class TranslationEntry
{
    public string Key { get; }
    public string Value { get; }

    public TranslationEntry(string key, string value)
    {
        Key = key;
        Value = value;
    }
}
