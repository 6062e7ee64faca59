namespace Altarex.Valheim.LivingCompanion.Core.Knowledge
{
    // A KnowledgeBase load attempt ends in one of two states: a validated base,
    // or the reason it could not be accepted. There is no "partially trusted"
    // middle ground. (Spec Part I 2.1.5)
    public sealed class KnowledgeLoadResult
    {
        public bool Success { get; }
        public KnowledgeBase Base { get; }
        public string Error { get; }

        /// <summary>
        /// Private so instances come only from Ok and Fail.
        /// </summary>
        private KnowledgeLoadResult(bool success, KnowledgeBase kb, string error)
        {
            Success = success;
            Base = kb;
            Error = error;
        }

        public static KnowledgeLoadResult Ok(KnowledgeBase kb)
        {
            // On success Error is an empty string, not null.
            return new KnowledgeLoadResult(true, kb, "");
        }

        public static KnowledgeLoadResult Fail(string error)
        {
            // Base is null on failure, so check Success before using it.
            return new KnowledgeLoadResult(false, null, error);
        }
    }
}
