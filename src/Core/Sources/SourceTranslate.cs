namespace Altarex.Valheim.LivingCompanion.Core.Sources
{
    /// <summary>
    /// Turns a text key into the player's language; ru and en are the built-in forms it falls
    /// back to. A null translator leaves the Russian form.
    /// </summary>
    public delegate string SourceTranslate(string key, string ru, string en);
}
