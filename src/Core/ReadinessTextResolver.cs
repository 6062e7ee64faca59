namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Turns a readiness text key into the player's language; russian and english are the two
    /// built-in templates. Null means "no line of my own" and the English template is used.
    /// </summary>
    public delegate string ReadinessTextResolver(string key, string russian, string english);
}
