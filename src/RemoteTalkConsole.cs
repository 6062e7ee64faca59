/*
 * Registers the lc_name console command, which finds the closest companion to the local player
 * that passes CanViewRemotely, cleans the typed name and writes it into that companion's ZDO. If
 * the cleaned name is empty, it removes the stored name instead. It then echoes the name read back
 * through RemoteTalkDirectory.NameOf, so a cleared name shows the localized default.
 */
using System;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>The F5 console: naming the companion nearest to you, and nothing about remote
/// talk itself (the key is a BepInEx setting, docs/REMOTE_TALK.md).</summary>
internal static class RemoteTalkConsole
{
   internal static void Register()
   {
      new Terminal.ConsoleCommand("lc_name",
         "lc_name <name> - name your nearest companion for remote talk (letters, digits, space or hyphen; up to 24); no name clears it",
         args =>
         {
            var player = Player.m_localPlayer;
            if (player == null) { args.Context.AddString("No player."); return; }
            CompanionHumanoid? body = null;
            float best = float.MaxValue;
            // Uses strict less-than, so on equal distances the first companion in the list is
            // kept.
            foreach (var character in Character.GetAllCharacters())
            {
               var companion = character as CompanionHumanoid;
               if (companion == null || !companion.CanViewRemotely()) continue;
               float distance = UnityEngine.Vector3.Distance(companion.transform.position, player.transform.position);
               if (distance < best)
               {
                  best = distance;
                  body = companion;
               }
            }

            if (body == null)
            {
               args.Context.AddString(RemoteTalkRuntime.T("rtalk.err.nocompanion"));
               return;
            }

            // Args[0] is the command word itself; the rest is rejoined with single spaces.
            string raw = args.Args.Length > 1 ? string.Join(" ", args.Args, 1, args.Args.Length - 1) : "";
            string clean = Sanitize(raw);
            var zdo = body.GetComponent<ZNetView>().GetZDO();
            if (clean.Length == 0)
            {
               zdo.RemoveString("lc_npc_name".GetStableHashCode());
            }
            else
            {
               zdo.Set(RemoteTalkDirectory.NameKey, clean);
            }

            args.Context.AddString("Companion name: " + RemoteTalkDirectory.NameOf(zdo));
         });
   }

   /// <summary>
   /// Keeps only letters, digits, spaces and hyphens, up to 24 kept characters. It trims twice
   /// because dropping characters can leave edge spaces: "Ann !" becomes "Ann " and then "Ann",
   /// while "Ann ! Bo" keeps its inner double space as "Ann  Bo".
   /// </summary>
   internal static string Sanitize(string raw)
   {
      var sb = new System.Text.StringBuilder();
      string trimmed = (raw ?? "").Trim();
      foreach (char c in trimmed)
      {
         if (char.IsLetterOrDigit(c) || c == ' ' || c == '-') sb.Append(c);
         if (sb.Length >= 24) break;
      }

      return sb.ToString().Trim();
   }
}
