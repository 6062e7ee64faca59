using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion
{
  // The seam between the dialogue executor and the body's structure module.
  //
  // Kept separate from CommandDialogueAdapter so that already large class does
  // not grow: this one owns only the structure vocabulary — asking, confirming
  // and the interruption offers — and says nothing about any other kind of
  // action.
  internal static class StructureDialogueAdapter
  {
    // Whether the body currently holds a build that is written but not yet
    // accepted; the executor reserves confirmation/cancellation intents for
    // that state.
    internal static bool HasProposal(CompanionHumanoid body)
    {
      // A body with no building module has no proposal.
      return body.GetComponent<CompanionBuilding>()?.StructureProposed ?? false;
    }

    // Asking for a build (a shed, a workshop, a house of stated size, a
    // recognised wall line). This never touches the warehouse: it writes a
    // proposal the commander confirms as its own action.
    //
    // A base-linked fortification line is recognised before the structure
    // request is made: "стена" must keep meaning a wall stood ON THE SPOT,
    // and the separate offer makes clear what line and how high will be
    // stood around the anchored base.
    internal static DialogueExecutionResult Order(CompanionHumanoid body, DialogueIntent intent)
    {
      var building = body.GetComponent<CompanionBuilding>();
      if (building == null)
        return DialogueExecutionResult.Rejected(ArchTextsNative.T("arch.err.no_module"));
      string kind;
      // Parsing runs before the wall test, so a base-wall phrase must also unpack; one that does
      // not is refused as unreadable.
      if (!StructurePhraseParser.TryUnpack(intent.Resource, out kind, out int rooms, out int storeys, out string style,
        out bool stationSite))
        return DialogueExecutionResult.Rejected(ArchTextsNative.T("arch.parse.bad"));

      // Checked before the kind redirects, so a base-wall phrase always becomes the fortification
      // offer and never a structure request.
      if (StructurePhraseParser.IsBaseWall(intent.Resource, out string size, out bool around))
        return building.ProposeBaseFortification(Player.m_localPlayer, size, around);

      // The beat's own line maps the taxonomy of designs onto their intent
      // kinds: "сделай убежище" is a shelter offer even when the spoken words
      // alone would read as a storehouse hut. Only this one redirect — the
      // request still carries its own kind, so a confirmation over stale
      // talk can neither change the structure nor touch anything else.
      if (intent.Kind == DialogueIntentKind.BuildShelter && kind == "house")
        kind = "shelter";
      // "построй хранилище" maps the same way: the structure is the warehouse
      // house itself.
      if (intent.Kind == DialogueIntentKind.BuildStorage && kind == "house")
        kind = "storehouse";

      // Site is "station" only when the phrase asked for a station site; otherwise it stays empty.
      var request = new BuildStructureRequest
      {
        Kind = kind, WidthMetres = rooms, DepthMetres = storeys, Style = style,
        Site = stationSite ? "station" : ""
      };
      return building.OrderStructure(Player.m_localPlayer, request);
    }

    // The commander's acceptance of a shown proposal. A "confirm" with no
    // proposal, or after the world has changed under it, is refused by the
    // module with the reason said aloud.
    internal static DialogueExecutionResult Confirm(CompanionHumanoid body)
    {
      var building = body.GetComponent<CompanionBuilding>();
      return building == null
        ? DialogueExecutionResult.Rejected(ArchTextsNative.T("arch.err.no_module"))
        : building.ConfirmStructure(Player.m_localPlayer);
    }

    // A resumable build: continue it with the NPC's materials. Returns null
    // when there is nothing to say.
    internal static DialogueExecutionResult? Resume(CompanionHumanoid body)
    {
      var building = body.GetComponent<CompanionBuilding>();
      if (building == null || !building.StructureResumable)
        return null;
      // Read before Resume, so the status line reports this session's kind and counts.
      var session = building.Session;
      if (!building.Resume())
        return DialogueExecutionResult.Rejected(building.Summary);
      // The body switches to Build only after a successful resume.
      body.Command(CompanionMode.Build);
      // Invariant culture keeps the counts free of local separators; the placeholders take kind,
      // done and total, giving for example "12 of 30".
      string text = string.Format(CultureInfo.InvariantCulture, ArchTextsNative.T("arch.status.resume"), ArchTextsNative.T(ArchTexts.KindKey(session.Spec.Kind)), session.Done, session.Total);
      return DialogueExecutionResult.Accepted(text);
    }

    // Asking to dismantle the unfinished build and take the materials back:
    // the honest answer when the commander no longer needs it, and the way
    // nails are never left stranded in a half-built wall pair.
    internal static DialogueExecutionResult? Cancel(CompanionHumanoid body)
    {
      var building = body.GetComponent<CompanionBuilding>();
      // Null when there is no session or it has already ended, so the executor can handle the
      // phrase another way.
      if (building == null || building.Session == null || building.Session.IsTerminal)
        return null;
      // Read before Cancel, so the reply names the kind and the count reached before dismantling.
      var session = building.Session;
      building.Cancel();
      string text = string.Format(CultureInfo.InvariantCulture, ArchTextsNative.T("arch.status.cancelled"), ArchTextsNative.T(ArchTexts.KindKey(session.Spec.Kind)), session.Done);
      return DialogueExecutionResult.Accepted(text);
    }
  }

  // The Russian/English table of the structure phrases: building statuses and
  // pending yes/no phrases.
  internal static class ArchTextsNative
  {
    // The localised string, with the built-in Russian and English templates.
    internal static string T(string key)
    {
      // A key with no localised text falls back to the built-in Russian and English templates.
      return CompanionLocalization.Text(key, ArchTexts.RuTemplate(key), ArchTexts.EnTemplate(key));
    }
  }
}
