/*
 * Serialises a CharcoalOrder and its optional KilnTicket into one byte array, and reads it back.
 * Encode writes every field in a fixed order with BinaryWriter, then appends a 32-bit FNV-1a
 * checksum of that payload. TryLoad checks size and checksum first, then reads the fields back in
 * exactly the same order, so the two methods must change together. After reading, TryLoad refuses
 * unknown enum values, leftover bytes, out-of-range counters, a ledger that fails Conserved, and
 * an order whose world or npc differs from the caller's. Each refusal is reported as a short error
 * word.
 */
using System;
using System.IO;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One order in one byte field.
    ///
    /// Self-describing and checksummed. A save that carries an order from
    /// another world or for another companion is refused.
    /// </summary>
    public static class CharcoalCodec
    {
        public const string Key = "lc_charcoal_v1";

        /// Largest saved order that is accepted.
        public const int MaximumBytes = 1024;

        public static byte[] Encode(CharcoalOrder order)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));

            using (var buffer = new MemoryStream())
            using (var w = new BinaryWriter(buffer, Encoding.UTF8))
            {
                // The schema goes first so TryLoad can refuse a layout it does not know before
                // reading anything else.
                w.Write(CharcoalOrder.Schema);
                w.Write(order.Id);
                w.Write(order.Npc);
                w.Write(order.Output);
                w.Write(order.World);
                w.Write(order.Owner);
                w.Write(order.Wanted);
                w.Write(order.Fed);
                w.Write(order.Made);
                w.Write(order.Stored);
                w.Write(order.Lost);
                w.Write(order.Batches);
                w.Write(order.NoProgress);
                // Each enum is narrowed to one byte; TryLoad widens it back and refuses values the
                // enum does not define.
                w.Write((byte)order.Phase);
                w.Write((byte)order.Block);
                w.Write(order.ChestAsked);
                w.Write(order.KilnAsked);
                w.Write(order.ActiveSeconds);
                w.Write(order.CreatedTicks);

                var t = order.Ticket;
                // A presence flag precedes the ticket, so a missing ticket costs one byte and
                // TryLoad knows whether ticket fields follow.
                w.Write(t != null);
                if (t != null)
                {
                    w.Write(t.Key);
                    w.Write(t.Prefab);
                    w.Write(t.Input);
                    w.Write(t.Job);
                    w.Write(t.Credited);
                    w.Write(t.CreditedLost);
                    w.Write(t.Outstanding);
                    w.Write(t.FedAt);
                    w.Write(t.ReadyAt);
                    w.Write(t.SecPerProduct);
                }

                // Flush pushes any bytes still buffered in the writer into the stream before
                // ToArray copies it.
                w.Flush();

                var payload = buffer.ToArray();
                // The checksum is appended after the payload: a 60-byte payload gives a 64-byte
                // result with the checksum in bytes 60 to 63, which is where TryLoad reads it
                // back.
                var framed = new byte[payload.Length + 4];
                Buffer.BlockCopy(payload, 0, framed, 0, payload.Length);
                var crc = BitConverter.GetBytes(Hash(payload, payload.Length));
                Buffer.BlockCopy(crc, 0, framed, payload.Length, 4);
                return framed;
            }
        }

        /// <summary>
        /// True when there is nothing to read, or the order loads cleanly and
        /// belongs to this world and this person. Anything else is refused.
        /// </summary>
        public static bool TryLoad(byte[] bytes, long world, string npc, out CharcoalOrder order, out string error)
        {
            order = null;
            error = "";

            // Missing or empty input counts as success with a null order, meaning nothing was
            // saved rather than that something bad was saved.
            if (bytes == null || bytes.Length == 0) return true;
            // Eight bytes is the smallest possible frame: a four-byte schema plus the four-byte
            // checksum.
            if (bytes.Length < 8 || bytes.Length > MaximumBytes) { error = "size"; return false; }

            var payloadLength = bytes.Length - 4;
            var expected = BitConverter.ToUInt32(bytes, payloadLength);
            // The checksum is verified before any parsing, so corrupted bytes are refused without
            // being read.
            if (Hash(bytes, payloadLength) != expected) { error = "checksum"; return false; }

            try
            {
                // The stream covers only the payload, so reads cannot run into the checksum bytes.
                using (var buffer = new MemoryStream(bytes, 0, payloadLength))
                using (var r = new BinaryReader(buffer, Encoding.UTF8))
                {
                    if (r.ReadInt32() != CharcoalOrder.Schema) { error = "schema"; return false; }

                    // Object initialiser members are assigned in source order, which keeps these
                    // reads in the sequence Encode wrote them.
                    var o = new CharcoalOrder
                    {
                        Id = Text(r, 64),
                        Npc = Text(r, 64),
                        Output = Text(r, 96),
                        World = r.ReadInt64(),
                        Owner = r.ReadInt64(),
                        Wanted = r.ReadInt32(),
                        Fed = r.ReadInt32(),
                        Made = r.ReadInt32(),
                        Stored = r.ReadInt32(),
                        Lost = r.ReadInt32(),
                        Batches = r.ReadInt32(),
                        NoProgress = r.ReadInt32()
                    };

                    var phase = r.ReadByte();
                    var block = r.ReadByte();
                    // Casting a byte to an enum never fails by itself, so IsDefined is what
                    // catches a value with no matching member.
                    if (!Enum.IsDefined(typeof(CharcoalPhase), (CharcoalPhase)phase) ||
                        !Enum.IsDefined(typeof(CharcoalBlock), (CharcoalBlock)block))
                    { error = "enum"; return false; }
                    o.Phase = (CharcoalPhase)phase;
                    o.Block = (CharcoalBlock)block;

                    o.ChestAsked = r.ReadBoolean();
                    o.KilnAsked = r.ReadBoolean();
                    o.ActiveSeconds = r.ReadDouble();
                    o.CreatedTicks = r.ReadInt64();

                    if (r.ReadBoolean())
                    {
                        o.Ticket = new KilnTicket
                        {
                            Key = Text(r, 64),
                            Prefab = Text(r, 128),
                            Input = Text(r, 128),
                            Job = Text(r, 64),
                            Credited = r.ReadInt32(),
                            CreditedLost = r.ReadInt32(),
                            Outstanding = r.ReadInt32(),
                            FedAt = r.ReadDouble(),
                            ReadyAt = r.ReadDouble(),
                            SecPerProduct = r.ReadSingle()
                        };
                    }

                    // Bytes left after the last expected field mean a different layout, so the
                    // order is refused even though every read succeeded.
                    if (buffer.Position != buffer.Length) { error = "trailing"; return false; }

                    // Wanted must lie in 1 to 200, the same range NewOrder clamps to. Batches may
                    // reach 28, above the 24 at which Step blocks, so a blocked order still loads.
                    if (o.Output.Length == 0 || o.Wanted < 1 || o.Wanted > 200 ||
                        o.Batches < 0 || o.Batches > 28 || o.NoProgress < 0 ||
                        o.NoProgress > 100 ||
                        double.IsNaN(o.ActiveSeconds) || double.IsInfinity(o.ActiveSeconds) || o.ActiveSeconds < 0)
                    { error = "range"; return false; }

                    if (o.Ticket != null)
                    {
                        if (o.Ticket.Credited < 0 || o.Ticket.CreditedLost < 0 ||
                            o.Ticket.Credited > 100000 || o.Ticket.CreditedLost > 100000 ||
                            o.Ticket.Outstanding < 0 || o.Ticket.Outstanding > 1000 ||
                            double.IsNaN(o.Ticket.FedAt) || double.IsNaN(o.Ticket.ReadyAt) ||
                            float.IsNaN(o.Ticket.SecPerProduct) || o.Ticket.SecPerProduct < 0)
                        { error = "ticket"; return false; }
                    }

                    // A ledger that reads field by field but does not balance is still refused.
                    if (!o.Conserved) { error = "conservation"; return false; }
                    // Checked last, so a save from another world or for another companion is
                    // refused even when everything else about it is valid.
                    if (o.World != world || o.Npc != npc) { error = "owner"; return false; }

                    order = o;
                    return true;
                }
            }
            catch (Exception e) when (e is EndOfStreamException || e is IOException ||
                                      e is ArgumentException || e is FormatException)
            {
                // Read failures become this one error instead of escaping to the caller, including
                // the FormatException that Text throws for an overlong string.
                error = "decode";
                return false;
            }
        }

        /// <summary>
        /// Reads a length-prefixed string and throws FormatException when it is longer than limit
        /// characters.
        /// </summary>
        private static string Text(BinaryReader r, int limit)
        {
            var s = r.ReadString();
            if (s.Length > limit) throw new FormatException("text");
            return s;
        }

        /// <summary>
        /// 32-bit FNV-1a over the first length bytes: each byte is XORed in, then the hash is
        /// multiplied by the prime, with uint overflow wrapping silently.
        /// </summary>
        private static uint Hash(byte[] data, int length)
        {
            uint h = 2166136261;
            for (var i = 0; i < length; i++)
            {
                h ^= data[i];
                h *= 16777619;
            }
            return h;
        }
    }
}
