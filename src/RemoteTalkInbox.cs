using Altarex.Valheim.LivingCompanion.Core;

namespace Altarex.Valheim.LivingCompanion;

/// <summary>The asker's slot for the reply to a standing-order helper phrase ("запомни ...").
/// A reply is only taken for the nonce that is currently expected.</summary>
internal static class RemoteTalkInbox
{
   private static long expected;
   private static string text = "";
   private static bool filled;
   private static bool accepted;
   private static RemoteReplyKind kind;

   /// <summary>
   /// This resets the slot. From here on, a Put with any other nonce is ignored.
   /// </summary>
   internal static void Expect(long nonce)
   {
      expected = nonce;
      text = "";
      filled = false;
      accepted = false;
      kind = RemoteReplyKind.NotReady;
   }

   internal static void Put(long nonce, string reply, bool ok, RemoteReplyKind replyKind)
   {
      // A stale reply is dropped. A second Put for the current nonce overwrites the first.
      if (nonce != expected) return;
      text = reply ?? "";
      accepted = ok;
      kind = replyKind;
      filled = true;
   }

   internal static bool Take(long nonce, out string reply, out bool ok, out RemoteReplyKind replyKind)
   {
      reply = "";
      ok = false;
      replyKind = RemoteReplyKind.NotReady;
      if (nonce != expected || !filled) return false;
      reply = text;
      ok = accepted;
      replyKind = kind;
      // Taking consumes the reply, so a second Take with the same nonce returns false.
      expected = 0L;
      filled = false;
      text = "";
      return true;
   }
}
