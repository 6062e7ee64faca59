/*
 * Describes one target-gathering scope: world, NPC, author, task, one prefab, a unit limit and a
 * radius. Encode serializes it with a header constant, a version and a trailing SHA-256 of the
 * body. TryDecode reverses this and also requires the decoded identity fields to match the
 * caller's expected world, NPC, author and task. Version 2 carries legacy prefabs and version 3
 * carries admitted non-legacy ones. Version 1 has no radius field.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core;

/// <summary>One exact Single whole-prefab filter. No strings compared with contains or script.</summary>
public sealed class TargetGatherFilter
{
    public long World;
    public string Npc = "";
    public long Author;
    public long Task;
    public string Prefab = "";
    public int Limit;
    /// <summary>
    /// The default of 32 sits inside the 12–64 range that Valid enforces.
    /// </summary>
    public float Radius = 32f;

    public static bool IsLegacy(string name)
    {
        return name is "Raspberry" or "Stone" or "Flint" or "Wood" or "Ooze" or "Dandelion" or "CopperOre" or "IronScrap";
    }

    public static bool Supported(string name)
    {
        return IsLegacy(name) || TargetGatherResources.IsAdmitted(name);
    }

    public bool Valid
    {
        get
        {
            // Npc must be a 32-character GUID in "N" form, that is, hex digits without hyphens.
            // Task must be positive, while World and Author only need to be nonzero.
            if (World == 0 || Author == 0 || Task <= 0 || Npc.Length != 32 ||
                !Guid.TryParseExact(Npc, "N", out _) ||
                !(IsLegacy(Prefab) || TargetGatherResources.Admissible(Prefab)) ||
                Limit < 1 || Limit > 20)
                return false;
            return !float.IsNaN(Radius) && !float.IsInfinity(Radius) && Radius >= 12 && Radius <= 64;
        }
    }

    public byte[] Encode()
    {
        if (!Valid) throw new InvalidDataException("Invalid target gathering scope");
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            bw.Write(0x5447434C);
            // Version 2 is written for legacy prefabs and version 3 for all others. TryDecode
            // depends on this pairing and rejects any mismatch.
            bw.Write(IsLegacy(Prefab) ? 2 : 3);
            bw.Write(World);
            bw.Write(Npc);
            bw.Write(Author);
            bw.Write(Task);
            bw.Write(Prefab);
            bw.Write(Limit);
            bw.Write(Radius);
        }
        var body = ms.ToArray();
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(body);
        // The writer is disposed with leaveOpen set, so ms remains usable with its position at the
        // end. The hash is therefore appended after the body, and the output is body followed by
        // 32 hash bytes.
        ms.Write(hash, 0, hash.Length);
        return ms.ToArray();
    }

    public static bool TryDecode(byte[] bytes, long world, string npc, long author, long task,
        out TargetGatherFilter? filter)
    {
        filter = null;
        // These length bounds are checked before any hashing or reading takes place.
        if (bytes == null || bytes.Length < 90 || bytes.Length > 256) return false;
        try
        {
            // The last 32 bytes are the SHA-256 of everything that comes before them.
            var body = bytes.Length - 32;
            using (var sha = SHA256.Create())
                if (!sha.ComputeHash(bytes, 0, body).SequenceEqual(bytes.Skip(body))) return false;
            using var ms = new MemoryStream(bytes, 0, body, false);
            using var br = new BinaryReader(ms, Encoding.UTF8);
            if (br.ReadInt32() != 0x5447434C) return false;
            var version = br.ReadInt32();
            if (version is not 1 and not 2 and not 3) return false;
            var f = new TargetGatherFilter { World = br.ReadInt64(), Npc = br.ReadString(), Author = br.ReadInt64(), Task = br.ReadInt64(), Prefab = br.ReadString(), Limit = br.ReadInt32() };
            // Version 1 records carry no radius, so they decode with the 12 m minimum radius.
            f.Radius = version >= 2 ? br.ReadSingle() : TargetGatherRequest.MinimumRadiusMeters;
            // The version must agree with the prefab kind: version 3 must hold an admissible
            // non-legacy prefab, and versions 1 and 2 must hold a legacy one.
            if (!(version == 3
                    ? TargetGatherResources.Admissible(f.Prefab) && !IsLegacy(f.Prefab)
                    : IsLegacy(f.Prefab)))
                return false;
            // The Position check rejects bodies with unread trailing bytes. After that, the
            // decoded scope must pass Valid and match the caller's identity exactly.
            if (ms.Position != body || !f.Valid || f.World != world || f.Npc != npc ||
                f.Author != author || f.Task != task)
                return false;
            filter = f;
            return true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException)
        {
            return false;
        }
    }
}
