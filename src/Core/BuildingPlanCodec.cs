/*
 * Serialises a building plan into a size-bounded binary blob with a trailing SHA-256 checksum, and
 * turns such a blob back into a plan. Encode validates the plan first, then writes a fixed header
 * value and a schema version, the plan fields, its parts and its journal. After those come a
 * receipt block and, for Structure plans only, per-part extra costs, and finally the hash of
 * everything before it. TryDecode does the reverse: size and checksum checks, reads gated by the
 * stored version, an identity match against the caller's world, companion and commander, and last
 * the same ValidatePlan that Encode runs, so every plan it returns has passed the checks Encode
 * applies.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Only restorable facts are persisted: never ZDO/native pointers/references.
    public static class BuildingPlanCodec
    {
        /// <summary>
        /// Upper bound for a whole encoded blob, checksum included; Encode refuses to produce more,
        /// and TryDecode rejects anything larger before hashing it.
        /// </summary>
        public const int MaximumBytes = 32 * 1024;
        /// <summary>
        /// Throws InvalidDataException, from ValidatePlan or from the size check, instead of
        /// returning a partial blob; the result is the body bytes followed by their 32-byte SHA-256
        /// hash.
        /// </summary>
        public static byte[] Encode(BuildingPlan plan)
        {
            ValidatePlan(plan);
            using (var buffer = new MemoryStream())
            {
                byte[] body;
                // leaveOpen is true so the stream stays usable after the writer is disposed and
                // flushed, because the size check, ToArray and the hash append below all need it.
                // Strings go out length-prefixed in UTF-8, the form BinaryReader.ReadString in
                // Read expects.
                using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, true))
                {
                    // Structure plans are written as version 3 and every other template as version
                    // 2; TryDecode uses this number to decide which trailing blocks follow. The
                    // header value must equal the literal TryDecode checks.
                    writer.Write(1111704396); writer.Write(plan.Template == BuildingTemplate.Structure ? 3 : 2);
                    writer.Write(plan.Id); writer.Write(plan.CompanionId); writer.Write(plan.WorldUid);
                    // Enums are stored as their int values, and the format has no field tags, so
                    // this order must match the object initializer in TryDecode field for field.
                    writer.Write(plan.Commander); writer.Write(plan.CreatedUtcTicks); writer.Write((int)plan.Template); writer.Write((int)plan.Status);
                    writer.Write(plan.OriginX); writer.Write(plan.OriginY); writer.Write(plan.OriginZ); writer.Write(plan.Yaw);
                    writer.Write(plan.Width); writer.Write(plan.Length); writer.Write(plan.Elapsed); writer.Write(plan.Reason);
                    // The count comes before the parts so the reader can bound it before looping;
                    // ValidatePlan has already held it to 9 parts, or 24 for Structure.
                    writer.Write(plan.Parts.Count);
                    foreach (var p in plan.Parts)
                    {
                        writer.Write(p.Prefab); writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z); writer.Write(p.Yaw);
                        writer.Write((int)p.Status); writer.Write(p.ResourceName); writer.Write(p.WoodAmount);
                        writer.Write(p.BeforeInventoryHash); writer.Write(p.AfterInventoryHash); writer.Write(p.ObjectId);
                    }
                    writer.Write(plan.Journal.Count); foreach (var j in plan.Journal) writer.Write(j);
                    // This block sits after the journal so version 1 blobs, which end at the
                    // journal, still read; TryDecode reads it only when the stored version is 2 or
                    // more.
                    writer.Write(plan.CompletedUtcTicks); writer.Write(plan.CompletionMemoryRecorded); writer.Write(plan.CompletionMemoryDescription);
                    // A second pass over the parts, in the same order as the first, because
                    // per-part receipt fields belong to this later block rather than to each
                    // part's base record.
                    foreach (var p in plan.Parts) { writer.Write(p.ConfirmedUtcTicks); writer.Write(p.MemoryRecorded); writer.Write(p.MemoryDescription); }
                    // Only Structure plans carry this block, matching the version 3 written for
                    // them; for other templates the field is not written and TryDecode does not
                    // read it.
                    if (plan.Template == BuildingTemplate.Structure) foreach (var p in plan.Parts) writer.Write(p.ExtraCosts);
                }
                // The limit counts the 32 hash bytes still to be appended: a 32,740-byte body
                // gives 32,772, which is over 32,768, so it throws. After ToArray copies the body
                // the stream position is at its end, so the hash lands after the body and the
                // second ToArray returns both.
                if (buffer.Length + 32 > MaximumBytes) throw new InvalidDataException("Building journal size exceeded"); body=buffer.ToArray(); using (var sha=SHA256.Create()) buffer.Write(sha.ComputeHash(body),0,32); return buffer.ToArray();
            }
        }
        /// <summary>
        /// Returns false, with the exception message in error, for malformed, truncated, oversized
        /// or mismatched input; exceptions of other types propagate. world, companionId and
        /// commander must equal the stored identity, so a blob saved for one companion or world is
        /// refused for another.
        /// </summary>
        public static bool TryDecode(byte[] blob,long world,string companionId,long commander,out BuildingPlan plan,out string error)
        {
            plan=null; error=""; try{
                // 64 bytes is the floor: 32 checksum bytes plus room for a header and body. The
                // upper bound stops the code from hashing or reading anything Encode could not
                // have produced.
                if(blob==null||blob.Length<64||blob.Length>MaximumBytes) throw new InvalidDataException("Invalid building blob size");
                // The hash covers everything but the last 32 bytes. Differences are OR-ed over all
                // 32 bytes before a single test, so the comparison does not stop at the first
                // differing byte.
                using(var sha=SHA256.Create()){ var computed=sha.ComputeHash(blob,0,blob.Length-32); int diff=0; for(int i=0;i<32;i++) diff|=computed[i]^blob[blob.Length-32+i]; if(diff!=0) throw new InvalidDataException("Building checksum mismatch"); }
                // The reader's stream is limited to the body, so a read past it raises an
                // end-of-stream IOException instead of consuming checksum bytes, and the Position
                // check below can prove that every body byte was used.
                using(var buffer=new MemoryStream(blob,0,blob.Length-32,false))
                using(var reader=new BinaryReader(buffer))
                {
                    // Versions 1 to 3 are accepted: version 1 has no receipt block, and version 3
                    // adds the extra costs.
                    int magic=reader.ReadInt32(); int version=reader.ReadInt32(); if(magic!=1111704396||(version!=1&&version!=2&&version!=3)) throw new InvalidDataException("Unknown building schema");
                    // Object initializer members are evaluated in source order, so the fields are
                    // read in the same order Encode wrote them, and Read checks each string's
                    // length as it arrives.
                    var restored=new BuildingPlan{Id=Read(reader,32),CompanionId=Read(reader,32),WorldUid=reader.ReadInt64(),Commander=reader.ReadInt64(),CreatedUtcTicks=reader.ReadInt64(),Template=(BuildingTemplate)reader.ReadInt32(),Status=(BuildingStatus)reader.ReadInt32(),OriginX=reader.ReadSingle(),OriginY=reader.ReadSingle(),OriginZ=reader.ReadSingle(),Yaw=reader.ReadSingle(),Width=reader.ReadInt32(),Length=reader.ReadInt32(),Elapsed=reader.ReadSingle(),Reason=Read(reader,256)};
                    // The count is bounded before the loop: at least 1, and at most 24 for
                    // Structure or 9 otherwise, so a count of 0, or 25 for a Structure plan, fails
                    // here without reading any part.
                    int count=reader.ReadInt32(); if(count<1 || count>(restored.Template==BuildingTemplate.Structure?24:9)) throw new InvalidDataException("Invalid part count");
                    for(int i=0;i<count;i++) restored.Parts.Add(new BuildingPart{Prefab=Read(reader,32),X=reader.ReadSingle(),Y=reader.ReadSingle(),Z=reader.ReadSingle(),Yaw=reader.ReadSingle(),Status=(BuildingPartStatus)reader.ReadInt32(),ResourceName=Read(reader,64),WoodAmount=reader.ReadInt32(),BeforeInventoryHash=Read(reader,64),AfterInventoryHash=Read(reader,64),ObjectId=Read(reader,64)});
                    // The journal may be empty, but it holds at most 64 entries, each read with a
                    // limit of 192 characters.
                    count=reader.ReadInt32(); if(count<0 || count>64) throw new InvalidDataException("Invalid journal count");
                    for(int i=0;i<count;i++) restored.Journal.Add(Read(reader,192));
                    if(version>=2)
                    {
                        restored.CompletedUtcTicks=reader.ReadInt64(); restored.CompletionMemoryRecorded=reader.ReadBoolean(); restored.CompletionMemoryDescription=Read(reader,384);
                        foreach(var p in restored.Parts){ p.ConfirmedUtcTicks=reader.ReadInt64(); p.MemoryRecorded=reader.ReadBoolean(); p.MemoryDescription=Read(reader,384); }
                    }
                    // This step checks only the version: a version 3 blob carries extra costs for
                    // its parts, and Encode writes version 3 only for Structure plans.
                    if(version>=3) foreach(var p in restored.Parts) p.ExtraCosts=Read(reader,200);
                    // Leftover body bytes are rejected along with identity mismatches, so data
                    // appended after the last field fails even when the checksum matches.
                    if(buffer.Position!=buffer.Length||restored.WorldUid!=world||restored.CompanionId!=companionId||restored.Commander!=commander) throw new InvalidDataException("Building identity/world or payload mismatch");
                    // plan is assigned only after full validation passes, so on every failure path
                    // it stays null.
                    ValidatePlan(restored); plan=restored; return true;
                }
            }catch(Exception ex) when(ex is InvalidDataException||ex is IOException||ex is ArgumentException||ex is OverflowException){ error=ex.Message; return false; }
        }
        /// <summary>
        /// Rules for Structure plans, reached only through ValidatePlan. It repeats the identity,
        /// time, pose and receipt checks of the general path, but allows wider batches and gives
        /// each part its own prefab and yaw.
        /// </summary>
        static void ValidateStructure(BuildingPlan plan)
        {
            // A Structure batch is one row: Length must be 1, and Width, from 1 to 24, must equal
            // the part count. Elapsed is limited to 0..601 and Yaw to [0, 360).
            if(!BuildingPlan.ValidId(plan.Id)||!BuildingPlan.ValidId(plan.CompanionId)||plan.WorldUid==0||plan.Commander==0||plan.CreatedUtcTicks<0||plan.CreatedUtcTicks>DateTime.MaxValue.Ticks||!Enum.IsDefined(typeof(BuildingStatus),plan.Status)||!BuildingPlan.FinitePosition(plan.OriginX,plan.OriginY,plan.OriginZ)||!BuildingPlan.Finite(plan.Yaw)||plan.Yaw<0||plan.Yaw>=360||!BuildingPlan.Finite(plan.Elapsed)||plan.Elapsed<0||plan.Elapsed>601f||plan.Reason.Length>256||plan.Width<1||plan.Width>24||plan.Length!=1||plan.Parts.Count!=plan.Width||plan.Journal.Count>64) throw new InvalidDataException("Invalid structure batch bounds");
            if(plan.Status==BuildingStatus.Completed&&plan.Parts.Exists(p=>p.Status!=BuildingPartStatus.Confirmed&&p.Status!=BuildingPartStatus.Existing)) throw new InvalidDataException("Unconfirmed building completion");
            // Completion ticks must be a valid time; non-zero ticks need completion evidence, and
            // the recorded flag needs non-zero ticks.
            if(!BuildingMemoryReceipt.ValidTime(plan.CompletedUtcTicks)||(plan.CompletedUtcTicks>0&&!BuildingMemoryReceipt.HasCompletionEvidence(plan))||(plan.CompletionMemoryRecorded&&plan.CompletedUtcTicks==0)) throw new InvalidDataException("Invalid completion memory receipt");
            BuildingMemoryReceipt.ValidateDescription(plan.CompletedUtcTicks,plan.CompletionMemoryDescription);
            if(plan.Status==BuildingStatus.Preview&&plan.Parts.Exists(p=>p.Status!=BuildingPartStatus.Planned&&p.Status!=BuildingPartStatus.Existing)) throw new InvalidDataException("Preview cannot contain paid/placed operations");
            foreach(var p in plan.Parts)
            {
                if(!BuildingMemoryReceipt.ValidTime(p.ConfirmedUtcTicks)||(p.ConfirmedUtcTicks>0&&!BuildingMemoryReceipt.HasPartEvidence(p))||(p.MemoryRecorded&&p.ConfirmedUtcTicks==0)) throw new InvalidDataException("Invalid part memory receipt");
                BuildingMemoryReceipt.ValidateDescription(p.ConfirmedUtcTicks,p.MemoryDescription);
                float dx=p.X-plan.OriginX, dz=p.Z-plan.OriginZ;
                // Parts may sit up to 24 units from the origin horizontally (576 is 24 squared)
                // and 40 vertically. Extra costs are allowed only when wood is charged. Prepared
                // and Paid parts need a 64-char before hash; Paid, Placed and Confirmed parts need
                // a 64-char after hash that differs from it; Placed and Confirmed parts also need
                // an object id.
                if(!BuildingPlan.ValidPrefab(p.Prefab)||!BuildingPlan.FinitePosition(p.X,p.Y,p.Z)||dx*dx+dz*dz>576f||Math.Abs(p.Y-plan.OriginY)>40f||!BuildingPlan.Finite(p.Yaw)||p.Yaw<0||p.Yaw>=360||!Enum.IsDefined(typeof(BuildingPartStatus),p.Status)||p.WoodAmount<0||p.WoodAmount>100||p.ResourceName.Length>64||(p.WoodAmount==0&&p.ResourceName.Length!=0)||(p.WoodAmount>0&&p.ResourceName.Length==0)||!BuildingPlan.ValidExtraCosts(p.ExtraCosts)||(p.ExtraCosts.Length>0&&p.WoodAmount==0)||(p.WoodAmount==0&&plan.Status!=BuildingStatus.Preview&&p.Status!=BuildingPartStatus.Existing&&(plan.Status!=BuildingStatus.Cancelled||p.Status!=BuildingPartStatus.Planned))||(p.Status==BuildingPartStatus.Existing&&(p.ObjectId.Length==0||p.BeforeInventoryHash.Length!=0||p.AfterInventoryHash.Length!=0||p.ConfirmedUtcTicks!=0||p.MemoryRecorded||p.MemoryDescription.Length!=0))||!BuildingPlan.HashValid(p.BeforeInventoryHash)||!BuildingPlan.HashValid(p.AfterInventoryHash)||p.ObjectId.Length>64||((p.Status==BuildingPartStatus.Prepared||p.Status==BuildingPartStatus.Paid)&&p.BeforeInventoryHash.Length!=64)||(p.Status==BuildingPartStatus.Paid&&p.AfterInventoryHash.Length!=64)||(p.AfterInventoryHash.Length==64&&p.AfterInventoryHash==p.BeforeInventoryHash)||((p.Status==BuildingPartStatus.Placed||p.Status==BuildingPartStatus.Confirmed)&&(p.AfterInventoryHash.Length!=64||p.ObjectId.Length==0))) throw new InvalidDataException("Invalid building operation");
            }
            foreach(var j in plan.Journal) if(j.Length>192) throw new InvalidDataException("Oversized journal entry");
        }
        /// <summary>
        /// The length is checked in characters, after BinaryReader has read the whole string,
        /// against the per-field maximum the caller passes.
        /// </summary>
        static string Read(BinaryReader reader,int maximum){ string value=reader.ReadString(); if(value.Length>maximum) throw new InvalidDataException("Oversized building string"); return value; }
        /// <summary>
        /// Shared by Encode and TryDecode; it throws InvalidDataException on the first broken rule
        /// and otherwise returns normally.
        /// </summary>
        internal static void ValidatePlan(BuildingPlan plan)
        {
            if(plan.Template==BuildingTemplate.Structure){ ValidateStructure(plan); return; }
            // Width is 1–3 for the default template and 1–6 for others, Length is 1–3, Fence is
            // one row and Chest exactly 1×1, and the parts must fill Width×Length, at most 9. A
            // 6×2 plan passes the width and length checks but fails here at 12 parts.
            if(!BuildingPlan.ValidId(plan.Id)||!BuildingPlan.ValidId(plan.CompanionId)||plan.WorldUid==0||plan.Commander==0||plan.CreatedUtcTicks<0||plan.CreatedUtcTicks>DateTime.MaxValue.Ticks||!Enum.IsDefined(typeof(BuildingStatus),plan.Status)||!Enum.IsDefined(typeof(BuildingTemplate),plan.Template)||!BuildingPlan.FinitePosition(plan.OriginX,plan.OriginY,plan.OriginZ)||!BuildingPlan.Finite(plan.Yaw)||plan.Yaw<0||plan.Yaw>=360||!BuildingPlan.Finite(plan.Elapsed)||plan.Elapsed<0||plan.Elapsed>601f||plan.Reason.Length>256||plan.Width<1||plan.Width>(plan.Template==default(BuildingTemplate)?3:6)||plan.Length<1||plan.Length>3||(plan.Template==BuildingTemplate.Fence&&plan.Length!=1)||(plan.Template==BuildingTemplate.Chest&&(plan.Width!=1||plan.Length!=1))||plan.Parts.Count!=plan.Width*plan.Length||plan.Parts.Count>9||plan.Journal.Count>64) throw new InvalidDataException("Invalid building plan bounds");
            if(plan.Status==BuildingStatus.Completed&&plan.Parts.Exists(p=>p.Status!=BuildingPartStatus.Confirmed&&p.Status!=BuildingPartStatus.Existing)) throw new InvalidDataException("Unconfirmed building completion");
            if(!BuildingMemoryReceipt.ValidTime(plan.CompletedUtcTicks)||(plan.CompletedUtcTicks>0&&!BuildingMemoryReceipt.HasCompletionEvidence(plan))||(plan.CompletionMemoryRecorded&&plan.CompletedUtcTicks==0)) throw new InvalidDataException("Invalid completion memory receipt");
            BuildingMemoryReceipt.ValidateDescription(plan.CompletedUtcTicks,plan.CompletionMemoryDescription);
            if(plan.Status==BuildingStatus.Preview&&plan.Parts.Exists(p=>p.Status!=BuildingPartStatus.Planned&&p.Status!=BuildingPartStatus.Existing)) throw new InvalidDataException("Preview cannot contain paid/placed operations");
            foreach(var p in plan.Parts)
            {
                if(!BuildingMemoryReceipt.ValidTime(p.ConfirmedUtcTicks)||(p.ConfirmedUtcTicks>0&&!BuildingMemoryReceipt.HasPartEvidence(p))||(p.MemoryRecorded&&p.ConfirmedUtcTicks==0)) throw new InvalidDataException("Invalid part memory receipt");
                BuildingMemoryReceipt.ValidateDescription(p.ConfirmedUtcTicks,p.MemoryDescription);
                float dx=p.X-plan.OriginX, dz=p.Z-plan.OriginZ;
                // Parts must lie within about 5.1 units horizontally (26 is the squared limit) and
                // 0.4 vertically of the origin, use the template's prefab, and share the plan's
                // yaw exactly. Wood may be 0 only in a preview, for an Existing part, or for a
                // Planned part of a cancelled plan, and a resource name is present exactly when
                // wood is charged.
                if(p.Prefab!=BuildingPlan.PrefabOf(plan.Template)||!BuildingPlan.FinitePosition(p.X,p.Y,p.Z)||dx*dx+dz*dz>26f||Math.Abs(p.Y-plan.OriginY)>0.4f||!BuildingPlan.Finite(p.Yaw)||p.Yaw!=plan.Yaw||!Enum.IsDefined(typeof(BuildingPartStatus),p.Status)||p.WoodAmount<0||p.WoodAmount>100||p.ResourceName.Length>64||(p.WoodAmount==0&&p.ResourceName.Length!=0)||(p.WoodAmount>0&&p.ResourceName.Length==0)||(p.WoodAmount==0&&plan.Status!=BuildingStatus.Preview&&p.Status!=BuildingPartStatus.Existing&&(plan.Status!=BuildingStatus.Cancelled||p.Status!=BuildingPartStatus.Planned))||(p.Status==BuildingPartStatus.Existing&&(p.ObjectId.Length==0||p.BeforeInventoryHash.Length!=0||p.AfterInventoryHash.Length!=0||p.ConfirmedUtcTicks!=0||p.MemoryRecorded||p.MemoryDescription.Length!=0))||!BuildingPlan.HashValid(p.BeforeInventoryHash)||!BuildingPlan.HashValid(p.AfterInventoryHash)||p.ObjectId.Length>64||((p.Status==BuildingPartStatus.Prepared||p.Status==BuildingPartStatus.Paid)&&p.BeforeInventoryHash.Length!=64)||(p.Status==BuildingPartStatus.Paid&&p.AfterInventoryHash.Length!=64)||(p.AfterInventoryHash.Length==64&&p.AfterInventoryHash==p.BeforeInventoryHash)||((p.Status==BuildingPartStatus.Placed||p.Status==BuildingPartStatus.Confirmed)&&(p.AfterInventoryHash.Length!=64||p.ObjectId.Length==0))) throw new InvalidDataException("Invalid building operation");
            }
            foreach(var j in plan.Journal) if(j.Length>192) throw new InvalidDataException("Oversized journal entry");
        }
    }
}
