using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class RemoteCompanionRules
    {
        /// <summary>
        /// Only modes 0, 1, 2 and 10 are accepted.
        /// </summary>
        public static bool AllowedMode(int mode) => mode == 0 || mode == 1 || mode == 2 || mode == 10;
        /// <summary>
        /// Every clause must hold. The nonce must exceed the previous one, so a duplicate or
        /// replayed order is refused, and zero ids never match.
        /// </summary>
        public static bool CanCommand(long commander, long player, long playerPeer, long sender, int mode, long nonce, long previousNonce, bool singleplayer, bool loadedOwnedLivingActor)
            => singleplayer && loadedOwnedLivingActor && commander != 0 && commander == player && playerPeer != 0 && sender == playerPeer
            && AllowedMode(mode) && nonce > 0 && nonce > previousNonce;
    }

    /// <summary>Remote small talk (RC1-PR7): ONLY the three pure-social phrases — no LLM, no mode change,
    /// no inventory/world/path. Exact match over a raw-phrase SET after Fold: a generic parse refusal
    /// (DialogueParserTexts.IsNotUnderstood) never invokes this, so nonsense stays DialogueNotUnderstood.
    /// Pure: no UnityEngine.</summary>
    public static class RemoteTalkConversation
    {
        /// <summary>
        /// Lookups use folded text, so only entries already in folded form can match.
        /// </summary>
        static readonly HashSet<string> Greetings = new HashSet<string>(StringComparer.Ordinal)
        { "привет", "приветик", "привет напарник", "всем привет", "здравствуй", "здравствуйте", "здорово",
          "добрый день", "доброе утро", "добрый вечер", "доброй ночи", "приветствую", "салют", "хай", "ку",
          "эй", "эй напарник", "алло",
          "hi", "hello", "hey", "hey there", "good morning", "good evening", "good day", "yo", "greetings" };
        static readonly HashSet<string> Checks = new HashSet<string>(StringComparer.Ordinal)
        { "ты меня слышишь", "слышишь", "слышишь меня", "ты тут", "ты здесь", "ты на связи", "на связи",
          "проверка связи", "как слышно", "как меня слышно", "приём", "прием", "радио", "тест", "проверка",
          "can you hear me", "do you hear me", "are you there", "radio check", "test", "testing", "mic check" };
        static readonly HashSet<string> Thanks = new HashSet<string>(StringComparer.Ordinal)
        { "спасибо", "благодарю", "спасибо напарник", "молодец", "отлично", "хорошо", "ладно", "ок", "окей",
          "понял", "принято", "thanks", "thank you", "good job", "well done", "ok", "okay", "got it", "roger" };

        /// <summary>Lower, ё→е, letters/digits kept, spaces and dashes become a single space, everything else
        /// is dropped. Matching runs on this; Classify never substrings the raw phrase.</summary>
        public static string Fold(string phrase)
        {
            var sb = new StringBuilder();
            bool pendingGap = false;
            // Invariant lowering also folds uppercase Cyrillic, so Ё becomes ё before the next
            // step.
            string lower = (phrase ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                char f = c == 'ё' ? 'е' : c;
                // Dashes and spaces collapse to one space, but other punctuation is dropped
                // without a gap. "Привет, напарник!" becomes "привет напарник", while
                // "привет,напарник" becomes "приветнапарник".
                if (char.IsLetterOrDigit(f)) { sb.Append(f); pendingGap = false; }
                else if (f == ' ' || f == '-' || f == '—' || f == '–')
                { if (!pendingGap && sb.Length > 0) sb.Append(' '); pendingGap = true; }
            }
            // Removes a gap left by a trailing dash or space.
            return sb.ToString().Trim();
        }

        public static RemoteSmallTalk Classify(string phrase)
        {
            string folded = Fold(phrase);
            // Folded text longer than 40 characters is never small talk.
            if (folded.Length == 0 || folded.Length > 40) return RemoteSmallTalk.None;
            // Sets are checked in this order, so a phrase in two sets takes the earlier kind.
            if (Greetings.Contains(folded)) return RemoteSmallTalk.Greeting;
            if (Checks.Contains(folded)) return RemoteSmallTalk.LinkCheck;
            if (Thanks.Contains(folded)) return RemoteSmallTalk.Thanks;
            return RemoteSmallTalk.None;
        }

        /// <summary>
        /// None and any other value give "".
        /// </summary>
        public static string TextKey(RemoteSmallTalk talk) => talk switch
        {
            RemoteSmallTalk.Thanks => "rtalk.thanks",
            RemoteSmallTalk.LinkCheck => "rtalk.greet.check",
            RemoteSmallTalk.Greeting => "rtalk.greet",
            _ => "",
        };

        public static bool IsGenericParseRefusal(string message) => DialogueParserTexts.IsNotUnderstood(message);
    }

    /// <summary>Cyrillic letter → Valheim key name, РУС-direction only. The canonical physical layout is
    /// ЙЦУКЕНГШЩЗХЪ/ФЫВАПРОЛДЖЭ/ЯЧСМИТЬБЮ; Ё is handled by PhysicalKeyOf only.</summary>
    public static class RemoteTalkKeys
    {
        /// <summary>
        /// Keys are lowercase and ё is absent; callers must lower the letter first, as
        /// PhysicalKeyOf does.
        /// </summary>
        static readonly Dictionary<char, string> Layout = new Dictionary<char, string>
        {
            ['й'] = "Q", ['ц'] = "W", ['у'] = "E", ['к'] = "R", ['е'] = "T",
            ['н'] = "Y", ['г'] = "U", ['ш'] = "I", ['щ'] = "O", ['з'] = "P", ['х'] = "LeftBracket", ['ъ'] = "RightBracket",
            ['ф'] = "A", ['ы'] = "S", ['в'] = "D", ['а'] = "F", ['п'] = "G",
            ['р'] = "H", ['о'] = "J", ['л'] = "K", ['д'] = "L", ['ж'] = "Semicolon", ['э'] = "Quote",
            ['я'] = "Z", ['ч'] = "X", ['с'] = "C", ['м'] = "V", ['и'] = "B",
            ['т'] = "N", ['ь'] = "M", ['б'] = "Comma", ['ю'] = "Period",
        };

        /// <summary>
        /// Does not include ё, which only PhysicalKeyOf maps.
        /// </summary>
        public static IReadOnlyCollection<char> Letters => Layout.Keys;

        /// <summary>Physical key name for a Cyrillic letter: Ё maps to "Grave", an unknown letter to "".</summary>
        public static string PhysicalKeyOf(char letter)
        {
            char l = char.ToLowerInvariant(letter);
            if (l == 'ё') return "Grave";
            return Layout.TryGetValue(l, out var v) ? v : "";
        }

        /// <summary>Stock Valheim action claimed by each physical key (movement, interaction, menus and
        /// hotbar); an empty value marks a key that is listed but unclaimed.</summary>
        static readonly Dictionary<string, string> Stock = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["E"] = "Use", ["R"] = "Hide", ["Q"] = "AutoRun", ["X"] = "Sit", ["F"] = "GP",
            ["G"] = "OpenRadial", ["T"] = "OpenEmote", ["V"] = "AutoPickup", ["C"] = "ToggleWalk", ["M"] = "Map",
            ["W"] = "Forward", ["A"] = "Left", ["S"] = "Backward", ["D"] = "Right",
            ["Z"] = "", ["B"] = "",                              /* unclaimed */
            ["Space"] = "Jump", ["Tab"] = "Inventory", ["Return"] = "Chat", ["Escape"] = "Menu",
            ["Alpha1"] = "Hotbar1", ["Alpha2"] = "Hotbar2", ["Alpha3"] = "Hotbar3", ["Alpha4"] = "Hotbar4",
            ["Alpha5"] = "Hotbar5", ["Alpha6"] = "Hotbar6", ["Alpha7"] = "Hotbar7", ["Alpha8"] = "Hotbar8",
        };
        /// <summary>"" for an unclaimed key; the action name for everything Valheim already dispatches.</summary>
        public static string StockBindOf(string physicalKey) => Stock.TryGetValue(physicalKey ?? "", out var v) ? v : "";

        /// <summary>Explicitly echoed mod-owned actions only.</summary>
        public static string ModBindOf(string physicalKey, string remoteTalkKey, string pointCommandKey)
        {
            // Compared case-insensitively; RemoteTalk wins if both bindings name the same key.
            if (string.Equals(physicalKey, remoteTalkKey, StringComparison.OrdinalIgnoreCase)) return "RemoteTalk";
            if (string.Equals(physicalKey, pointCommandKey, StringComparison.OrdinalIgnoreCase)) return "PointCommand";
            return "";
        }
    }

    /// <summary>Valheim InputManager names the talk scope must zero while the talk panel is open, in bool,
    /// float and vector forms.</summary>
    public static class RemoteTalkInputScope
    {
        public static readonly string[] BlockedBool = { "GetButton", "GetButtonDown", "GetButtonUp",
            "GetKey", "GetKeyDown", "GetKeyUp", "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp",
            "GetRadialTap", "GetRadialMultiTap" };
        public static readonly string[] BlockedFloat = { "GetButtonPressedTimer", "GetButtonLastPressedTimer",
            "GetMouseScrollWheel" };
        public static readonly string[] BlockedVector = { "GetMouseDelta" };

        /// <summary>Every InputManager name the scope zeroes, on any axis form. Exact match — "GetMouseDelta"
        /// must NOT shield "GetMouseDeltaScroll" or any FUTURE member.</summary>
        public static bool IsBlockedName(string name)
        {
            // Ordinal exact match across all three lists; a null name matches nothing.
            foreach (var n in BlockedBool) if (n == name) return true;
            foreach (var n in BlockedFloat) if (n == name) return true;
            foreach (var n in BlockedVector) if (n == name) return true;
            return false;
        }
        /// <summary>Idle close after the inactivity pause: after 90 s with no panel activity the mod
        /// closes itself and releases the scope.</summary>
        public const double IdleCloseSeconds = 90.0;
        /// <summary>How many KeyDown events one open gets logged content for.</summary>
        public const int LoggedKeyEvents = 14;
    }
}
