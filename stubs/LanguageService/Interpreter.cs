// Stand-in for the hosted language model behind the plug-in's optional language module: reads one request (player_text,
// allowed_intents) and computes the reply object of the plug-in's schema from it, as a model would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanguageService
{
    public static class Interpreter
    {
        // Picks the allowed intent whose words (its kind split at capitals: TargetGather = target, gather) the text holds
        // most of; its arguments are read from the text (an amount, a resource the intent lists, a radius in metres);
        // the confidence is the share of the text's words that were matched. No intent matched: a clarification.
        public static string Reply(JsonElement request)
        {
            string text = request.GetProperty("player_text").GetString() ?? "";
            string[] words = Array.FindAll(Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+"), w => w.Length > 0);
            var matched = new bool[words.Length];
            var kinds = new List<string>();
            JsonElement best = default;
            int bestHits = 0, bestSize = 0;
            foreach (JsonElement intent in request.GetProperty("allowed_intents").EnumerateArray())
            {
                string[] own = Split(intent.GetProperty("kind").GetString());
                kinds.Add(intent.GetProperty("kind").GetString());
                int hits = Array.FindAll(own, o => Array.Exists(words, w => w.StartsWith(o, StringComparison.Ordinal))).Length;
                if (hits > bestHits || hits == bestHits && hits > 0 && own.Length < bestSize) { best = intent; bestHits = hits; bestSize = own.Length; }
            }
            int amount = 0, radius = 0;
            string resource = null, kind = bestHits > 0 ? best.GetProperty("kind").GetString() : null;
            if (kind != null)
            {
                Mark(words, matched, Split(kind));
                if (best.TryGetProperty("args", out JsonElement args)) ReadArguments(args, words, matched, ref amount, ref radius, ref resource);
            }
            var output = new MemoryStream();
            using (var json = new Utf8JsonWriter(output))
            {
                json.WriteStartObject();
                json.WriteNumber("v", 1);
                json.WriteString("request_id", request.GetProperty("request_id").GetString());
                if (kind == null)
                {
                    json.WriteString("reply", "I found no order I may take in \"" + text + "\".");
                    json.WriteNull("intent");
                    json.WriteBoolean("needs_clarification", true);
                    string which = "";
                    foreach (string name in kinds) if (which.Length + name.Length < 170) which += (which.Length > 0 ? ", " : "") + name;
                    json.WriteString("clarification", "Which one do you mean: " + which + "?");
                    json.WriteNumber("confidence", 0);
                }
                else
                {
                    string understood = kind + (amount > 0 ? ", amount " + amount : "") + (resource != null ? ", resource " + resource : "") + (radius > 0 ? ", radius " + radius + " m" : "");
                    json.WriteString("reply", "I understood: " + understood + ".");
                    json.WriteStartObject("intent");
                    json.WriteString("kind", kind);
                    if (amount > 0) json.WriteNumber("amount", amount);
                    if (resource != null) json.WriteString("resource", resource);
                    if (radius > 0) json.WriteNumber("radius", radius);
                    json.WriteEndObject();
                    json.WriteBoolean("needs_clarification", false);
                    json.WriteNumber("confidence", Math.Round((double)Array.FindAll(matched, m => m).Length / words.Length, 2));
                }
                json.WriteEndObject();
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }

        // amount: the first number not given in metres; radius: a number followed by m, meters or metres;
        // resource: the first listed resource whose words the text holds. Only the arguments the intent lists are read.
        private static void ReadArguments(JsonElement args, string[] words, bool[] matched, ref int amount, ref int radius, ref string resource)
        {
            for (int i = 0; i < words.Length; i++)
            {
                string number = Regex.Match(words[i], @"^\d{1,6}").Value;
                if (number.Length == 0) continue;
                int value = int.Parse(number, CultureInfo.InvariantCulture);
                bool joined = words[i] == number + "m";
                bool metres = joined || words[i] == number && i + 1 < words.Length && (words[i + 1] == "m" || words[i + 1].StartsWith("met", StringComparison.Ordinal));
                if (metres && radius == 0 && args.TryGetProperty("radius", out _)) { radius = value; matched[i] = true; if (!joined) matched[i + 1] = true; }
                else if (!metres && amount == 0 && args.TryGetProperty("amount", out _)) { amount = value; matched[i] = true; }
            }
            if (!args.TryGetProperty("resource", out JsonElement list)) return;
            foreach (string name in (list.GetString() ?? "").Split('|'))
            {
                string[] own = Split(name);
                if (own.Length == 0 || !Array.TrueForAll(own, o => Array.Exists(words, w => w.StartsWith(o, StringComparison.Ordinal)))) continue;
                Mark(words, matched, own);
                resource = name;
                return;
            }
        }

        private static void Mark(string[] words, bool[] matched, string[] own)
        {
            for (int i = 0; i < words.Length; i++)
                if (Array.Exists(own, o => words[i].StartsWith(o, StringComparison.Ordinal))) matched[i] = true;
        }

        // "TargetGather" gives target, gather; "CopperOre" gives copper, ore.
        private static string[] Split(string name) =>
            Array.ConvertAll(Array.FindAll(Regex.Split(name ?? "", @"(?<=[a-z])(?=[A-Z])"), w => w.Length > 0), w => w.ToLowerInvariant());
    }
}
