/*
 * A harvest order serialized for one world, NPC and author. It pairs a resource kind and prefab
 * with a limit, a radius and the encoded TargetGatherFilter it came from, and Valid requires the
 * plan and that filter to agree. Encode writes a versioned binary body and appends its SHA-256
 * digest. TryDecode checks the digest, the layout and the owner before it yields a plan.
 * TryReadActive applies TryDecode to stored bytes and also matches the current task and filter.
 * Rebind moves a plan to a new task id and refuses any change of scope.
 */
namespace Altarex.Valheim.LivingCompanion.Core;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public sealed class ForageHarvestPlan
{
    /// <summary>
    /// Fixed marker written first; TryDecode rejects bytes that do not start with it.
    /// </summary>
    const int Magic=1212629836;
    /// <summary>
    /// Size of the SHA-256 digest appended after the body.
    /// </summary>
    const int HashLength=32;
    public long World;
    public long Author;
    public long Task;
    public ForageHarvestKind Kind;
    public int Limit;
    public float Radius;
    public string Npc="";
    public string Prefab="";
    public byte[] FilterBytes=Array.Empty<byte>();
    /// <summary>
    /// Only three exact, case-sensitive prefab names map to dedicated kinds; any other name, null
    /// included, gives None.
    /// </summary>
    public static bool TryKind(string prefab,out ForageHarvestKind kind)
    {
        kind=prefab=="Wood"?ForageHarvestKind.Wood:prefab=="CopperOre"?ForageHarvestKind.Copper:
            prefab=="IronScrap"?ForageHarvestKind.Iron:ForageHarvestKind.None;
        return kind!=ForageHarvestKind.None;
    }
    public static bool TryKindFor(string prefab,out ForageHarvestKind kind)
    {
        // Names without a dedicated kind become Resource when TargetGatherFilter does not treat
        // them as legacy and TargetGatherResources admits them; otherwise they become None.
        if(prefab!=null&&TryKind(prefab,out kind)) return true;
        kind=TargetGatherFilter.IsLegacy(prefab)||!TargetGatherResources.Admissible(prefab)?ForageHarvestKind.None:ForageHarvestKind.Resource;
        return kind!=ForageHarvestKind.None;
    }
    public bool Valid
    {
        get
        {
            ForageHarvestKind expected;
            TargetGatherFilter filter;
            // The expected kind is recomputed from Prefab, so a stored Kind that disagrees makes
            // the plan invalid. The filter is decoded with the plan's own World, Npc, Author and
            // Task, and its prefab, limit and radius must match exactly. Radius is a float
            // compared with ==, so a NaN radius can never be valid.
            return TryKindFor(Prefab,out expected)&&Kind==expected&&
                TargetGatherFilter.TryDecode(FilterBytes,World,Npc,Author,Task,out filter)&&
                filter.Prefab==Prefab&&filter.Limit==Limit&&filter.Radius==Radius;
        }
    }
    public ForageHarvestPlan Rebind(TargetGatherFilter next)
    {
        // Task is the only part allowed to change. Every other scope mismatch, an invalid plan or
        // an invalid filter throws instead of returning null.
        if(!Valid||next==null||!next.Valid||next.World!=World||next.Npc!=Npc||next.Author!=Author||
            next.Prefab!=Prefab||next.Limit!=Limit||next.Radius!=Radius)
            throw new InvalidDataException("Harvest resume changed the original scope");
        return new ForageHarvestPlan{World=World,Npc=Npc,Author=Author,Task=next.Task,Kind=Kind,Prefab=Prefab,
            Limit=Limit,Radius=Radius,FilterBytes=next.Encode()};
    }
    public byte[] Encode()
    {
        // Throws rather than writing bytes that TryDecode would refuse.
        if(!Valid) throw new InvalidDataException("Invalid native harvest intent");
        using(var stream=new MemoryStream())
        {
            // leaveOpen is true, so disposing the writer flushes into the stream without closing
            // it, and the hash can still be appended below.
            using(var writer=new BinaryWriter(stream,Encoding.UTF8,true))
            {
                writer.Write(Magic);
                // Version 2 marks a Resource plan and version 1 marks a named kind; TryDecode
                // requires this pairing.
                writer.Write(Kind==ForageHarvestKind.Resource?2:1);
                writer.Write(World);
                // Strings go out length-prefixed in UTF-8, which is how BinaryReader.ReadString
                // reads them back.
                writer.Write(Npc);
                writer.Write(Author);
                writer.Write(Task);
                writer.Write((int)Kind);
                writer.Write(Prefab);
                writer.Write(Limit);
                writer.Write(Radius);
                // The length prefix lets the decoder check that the filter runs exactly up to the
                // hash.
                writer.Write(FilterBytes.Length);
                writer.Write(FilterBytes);
            }
            // Snapshot of everything from Magic through FilterBytes, taken before the digest is
            // appended, so the digest covers exactly the body.
            byte[] body=stream.ToArray();
            using(var sha=SHA256.Create())
            {
                byte[] hash=sha.ComputeHash(body);
                stream.Write(hash,0,hash.Length);
            }
            // Result is the body followed by 32 digest bytes.
            return stream.ToArray();
        }
    }
    public static bool TryDecode(byte[] bytes,long world,string npc,long author,out ForageHarvestPlan plan)
    {
        plan=null;
        // Total size must be 200 to 512 bytes before any parsing.
        if(bytes==null||bytes.Length<200||bytes.Length>512) return false;
        try
        {
            int body=bytes.Length-HashLength;
            using(var sha=SHA256.Create())
            {
                // The digest of the body must equal the last 32 bytes, so any flipped bit is
                // rejected before fields are read.
                if(!sha.ComputeHash(bytes,0,body).SequenceEqual(bytes.Skip(body))) return false;
            }
            // The stream is limited to the body, so a read that overruns hits end of stream and
            // throws an IOException instead of reading digest bytes.
            using(var stream=new MemoryStream(bytes,0,body,false))
            using(var reader=new BinaryReader(stream,Encoding.UTF8))
            {
                if(reader.ReadInt32()!=Magic) return false;
                int version=reader.ReadInt32();
                if(version!=1&&version!=2) return false;
                // Object initializer members are evaluated in textual order, so the reads follow
                // the field order Encode wrote.
                var decoded=new ForageHarvestPlan{World=reader.ReadInt64(),Npc=reader.ReadString(),Author=reader.ReadInt64(),
                    Task=reader.ReadInt64(),Kind=(ForageHarvestKind)reader.ReadInt32(),Prefab=reader.ReadString(),
                    Limit=reader.ReadInt32(),Radius=reader.ReadSingle()};
                int length=reader.ReadInt32();
                // The filter must be 90 to 256 bytes and must fill the rest of the body exactly.
                if(length<90||length>256||length!=body-stream.Position) return false;
                decoded.FilterBytes=reader.ReadBytes(length);
                if((version==2)!=(decoded.Kind==ForageHarvestKind.Resource)) return false;
                // The owner must be the caller's world, NPC and author. The task is not checked
                // here; TryReadActive compares it.
                if(stream.Position!=body||!decoded.Valid||decoded.World!=world||decoded.Npc!=npc||decoded.Author!=author) return false;
                plan=decoded;
                return true;
            }
        }
        catch(Exception e) when(e is IOException||e is ArgumentException||e is OverflowException)
        {
            return false;
        }
    }
    /// <summary>
    /// The return value means "not blocked", and plan is set only when the stored plan is live. No
    /// bytes returns true with no plan. Undecodable or foreign bytes return false with the Damaged
    /// reason. A plan for another task returns true with no plan. A plan for this task returns
    /// false with FilterChanged unless the task is positive and the current filter matches byte for
    /// byte.
    /// </summary>
    public static bool TryReadActive(byte[] bytes,byte[] currentFilter,long world,string npc,long author,long task,
        out ForageHarvestPlan plan,out string reason)
    {
        plan=null;
        reason="";
        if(bytes==null) return true;
        ForageHarvestPlan decoded;
        if(!TryDecode(bytes,world,npc,author,out decoded))
        {
            reason=CoreText.Text(ForageHarvestPlanTexts.Damaged);return false;
        }
        // A stored plan from a different task is ignored rather than treated as an error.
        if(decoded.Task!=task) return true;
        if(task<=0||currentFilter==null||!new ReadOnlySpan<byte>(decoded.FilterBytes).SequenceEqual(currentFilter))
        {
            reason=CoreText.Text(ForageHarvestPlanTexts.FilterChanged);return false;
        }
        plan=decoded;
        return true;
    }
}

public static class ForageHarvestPlanTexts
{
    public static readonly CoreLine Damaged=new CoreLine("core.harvestplan.damaged",
        "Поручение на рубку или добычу повреждено либо относится к другому владельцу; действия удержаны",
        "The chopping or harvesting order is damaged or belongs to another owner; actions are withheld");
    public static readonly CoreLine FilterChanged=new CoreLine("core.harvestplan.filterchanged",
        "Исходный фильтр рубки или добычи изменился; действия удержаны",
        "The original chopping or harvesting filter changed; actions are withheld");
    public static readonly CoreLine[] All=CoreText.Collect(typeof(ForageHarvestPlanTexts));
}
