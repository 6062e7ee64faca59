namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Why a language-module reply was refused: the code, and the field or rule it names. The
    /// default value is no rejection (LanguageRejectionCode.None).
    /// </summary>
    public readonly struct LanguageRejection
    {
        public LanguageRejectionCode Code { get; }
        public string Detail { get; }

        public LanguageRejection(LanguageRejectionCode code, string detail)
        {
            Code = code;
            Detail = detail ?? "";
        }

        /// <summary>The code, then the detail after a colon when there is one: "WrongType:intent_kind".</summary>
        public override string ToString() =>
            string.IsNullOrEmpty(Detail) ? Code.ToString() : Code + ":" + Detail;
    }
}
