/*
 * Serialises a record of an observed item pickup into a versioned binary body followed by its
 * SHA-256 digest, and reads it back. Both directions run the same field checks. Decoding also
 * requires the digest to match, no bytes to trail the body, and the world and NPC to equal the
 * ones the caller expects.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public sealed class CollectMemoryReceipt
{
    public long WorldUid;
    public string NpcId = "";
    public long Author;
    public string OperationId = "";
    public string Description = "";
    /// <summary>
    /// The count of items received; only values from 1 to 65535 pass Validate.
    /// </summary>
    public int Received;

    public byte[] Encode()
    {
        Validate();
        using var body = new MemoryStream();
        // The writer encodes strings as strict UTF-8 without a byte-order mark and leaves the
        // stream open. Disposing it at the end of this block flushes every field before the stream
        // is copied out.
        using (var writer = new BinaryWriter(body, new UTF8Encoding(false, true), true))
        {
            // Schema version 1 is written first, and Decode rejects any other value. The fields
            // follow in exactly this order: two 64-bit integers, three length-prefixed strings,
            // then a 32-bit count.
            writer.Write(1);
            writer.Write(WorldUid);
            writer.Write(Author);
            writer.Write(NpcId);
            writer.Write(OperationId);
            writer.Write(Description);
            writer.Write(Received);
        }
        var bytes = body.ToArray();
        using var hash = SHA256.Create();
        var digest = hash.ComputeHash(bytes);
        var output = new byte[bytes.Length + digest.Length];
        Buffer.BlockCopy(bytes, 0, output, 0, bytes.Length);
        // The 32-byte digest goes after the body, so the output length is always the body length
        // plus 32.
        Buffer.BlockCopy(digest, 0, output, bytes.Length, digest.Length);
        return output;
    }

    public static CollectMemoryReceipt Decode(byte[] data, long world, string npc)
    {
        // 36 bytes is the smallest possible size: a 4-byte schema number plus the 32-byte digest.
        if (data == null || data.Length < 36 || data.Length > 4096)
            throw new InvalidDataException("Invalid collect receipt size");
        var body = new byte[data.Length - 32];
        var expected = new byte[32];
        Buffer.BlockCopy(data, 0, body, 0, body.Length);
        Buffer.BlockCopy(data, body.Length, expected, 0, 32);
        using (var hash = SHA256.Create())
        {
            // The digest is recomputed over everything before the last 32 bytes and compared with
            // those bytes before any field is parsed.
            if (!EconomyRules.Same(hash.ComputeHash(body), expected))
                throw new InvalidDataException("Collect receipt checksum mismatch");
        }
        using var stream = new MemoryStream(body, false);
        using var reader = new BinaryReader(stream, new UTF8Encoding(false, true), true);
        if (reader.ReadInt32() != 1) throw new InvalidDataException("Unknown collect receipt schema");
        var receipt = new CollectMemoryReceipt
        {
            WorldUid = reader.ReadInt64(),
            Author = reader.ReadInt64(),
            NpcId = reader.ReadString(),
            OperationId = reader.ReadString(),
            Description = reader.ReadString(),
            Received = reader.ReadInt32(),
        };
        receipt.Validate();
        // Reading must end exactly at the body's end. Extra bytes, or a receipt for another world
        // or NPC, are rejected even when the checksum matches.
        if (stream.Position != stream.Length || receipt.WorldUid != world || receipt.NpcId != npc)
            throw new InvalidDataException("Collect receipt identity or trailing data mismatch");
        return receipt;
    }

    private void Validate()
    {
        MemoryFact.ValidateText(NpcId, 64, false);
        MemoryFact.ValidateText(Description, 384, false);
        if (WorldUid == 0L || Author == 0L || Received < 1 || Received > 65535 ||
            OperationId == null || OperationId.Length != 64)
            throw new InvalidDataException("Invalid observed collect receipt");
        // OperationId must be exactly 64 lowercase hexadecimal characters, the shape that
        // CollectRules.OperationId produces; uppercase letters are rejected.
        foreach (var c in OperationId)
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                throw new InvalidDataException("Invalid collect operation digest");
    }
}
