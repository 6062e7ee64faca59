/*
 * Holds one immutable order record, with its nonce, issue and expiry times and phrase all fixed
 * when it is constructed.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class RemoteOrder
    {
        public long Nonce { get; }
        public double IssuedAt { get; }
        public double ExpiresAt { get; }
        public string Phrase { get; }
        public RemoteOrder(long nonce, double issuedAt, double expiresAt, string phrase)
        { Nonce = nonce; IssuedAt = issuedAt; ExpiresAt = expiresAt; Phrase = phrase; }
    }

}
