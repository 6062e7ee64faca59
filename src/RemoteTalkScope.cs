namespace Altarex.Valheim.LivingCompanion;

/// <summary>The one companion whose pickup/drop the remote channel is carrying, so the sticky
/// and nearby-work guards let EXACTLY that companion's remote handling run, while every other
/// companion keeps the plain-order guard. Null outside a remote entry point.</summary>
internal static class RemoteTalkScope
{
   private static CompanionHumanoid? active;

   /// <summary>
   /// Only the same instance is covered; this is a reference check, not equality.
   /// </summary>
   internal static bool Covers(CompanionHumanoid body) => active != null && ReferenceEquals(active, body);

   internal static bool Active => active != null;

   /// <summary>
   /// Dispose the returned handle with using. Nested scopes then unwind in order, and an exception
   /// still restores the previous companion.
   /// </summary>
   internal static Handle Enter(CompanionHumanoid body)
   {
      var previous = active;
      active = body;
      return new Handle(previous);
   }

   internal readonly struct Handle : System.IDisposable
   {
      private readonly CompanionHumanoid? previous;
      internal Handle(CompanionHumanoid? previous) => this.previous = previous;
      public void Dispose() => active = previous;
   }
}
