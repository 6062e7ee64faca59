/*
 * Serializes a receipt-guard snapshot into a bounded binary journal and reads it back, alongside
 * shore-fishing admission checks and reel and cast calculations. Encode writes fields in a fixed
 * order with BinaryWriter, and Decode must read them in exactly that order. A decoded snapshot is
 * returned only after its digest recomputes and FishingReceiptGuard.Restore accepts it against the
 * identity it carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class FishingRuntimeJournal
    {
        public const int MaximumBytes = 64*1024;
        public static byte[] Encode(FishingReceiptGuardSnapshot s)
        {
            // Only a snapshot whose stored digest matches a fresh computation is written, so the
            // journal never carries a stale digest.
            if (s == null || s.Digest == null || s.Digest.Length != 64 || s.Digest != FishingReceiptGuard.Digest(s) || s.Committed == null || s.Committed.Count > 32) return null;
            try
            {
                using (var ms = new MemoryStream()) using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) {
                    // Strings carry BinaryWriter's length prefix in UTF-8 and booleans take one
                    // byte; the digest is written last.
                    w.Write(s.Schema); w.Write(s.World); w.Write(s.Actor); w.Write(s.Run); w.Write(s.Fish); w.Write(s.Item); w.Write(s.MaximumUnits); w.Write(s.MaximumReceipts); w.Write(s.Revision); w.Write((int)s.Stage); w.Write((int)s.Stop); w.Write(s.Pending != null);
                    if (s.Pending != null) { var p = s.Pending; Scope(w, p.Scope); w.Write(p.ReceiptId); w.Write(p.Units); w.Write(p.Before); w.Write(p.After); w.Write(p.PermitConsumed); w.Write(p.InventoryObserved); }
                    // Output over 64 KiB, or any exception, yields null instead of a partial
                    // buffer.
                    w.Write(s.Committed.Count); foreach (var r in s.Committed) { Scope(w, r.Scope); w.Write(r.ReceiptId); w.Write(r.Units); w.Write(r.Before); w.Write(r.After); } w.Write(s.Digest); w.Flush(); return ms.Length <= MaximumBytes ? ms.ToArray() : null; } }
            catch { return null; }
        }
        public static FishingReceiptGuardSnapshot Decode(byte[] bytes)
        {
            // Buffers under 16 bytes cannot hold the fixed fields and are refused before any
            // reading.
            if (bytes == null || bytes.Length < 16 || bytes.Length > MaximumBytes) return null;
            // The strict UTF-8 decoder throws on invalid bytes, and the catch turns that into
            // null.
            try { using (var ms = new MemoryStream(bytes, false)) using (var r = new BinaryReader(ms, new UTF8Encoding(false, true))) {
                var s = new FishingReceiptGuardSnapshot { Schema = r.ReadInt32(), World = Text(r, 64), Actor = Text(r, 64), Run = Text(r, 64), Fish = Text(r, 96), Item = Text(r, 96), MaximumUnits = r.ReadInt32(), MaximumReceipts = r.ReadInt32(), Revision = r.ReadInt64(), Stage = (FishingCatchGuardStage)r.ReadInt32(), Stop = (FishingCatchGuardStop)r.ReadInt32() };
                // Boolean accepts only 0 or 1, so any other flag byte fails decoding instead of
                // reading as true.
                if (Boolean(r)) s.Pending = new FishingCatchPending { Scope = Scope(r), ReceiptId = Text(r, 96), Units = r.ReadInt32(), Before = r.ReadInt64(), After = r.ReadInt64(), PermitConsumed = Boolean(r), InventoryObserved = Boolean(r) };
                int n = r.ReadInt32(); if (n < 0 || n > 32) return null; var committed = new List<FishingCatchCommitted>(n);
                for (int i=0;i<n;i++) committed.Add(new FishingCatchCommitted { Scope = Scope(r), ReceiptId = Text(r, 96), Units = r.ReadInt32(), Before = r.ReadInt64(), After = r.ReadInt64() });
                // Trailing bytes, a wrong schema, a digest mismatch or a Restore refusal each
                // reject the buffer. Restore is given the snapshot's own identity, so this checks
                // internal consistency, not that the snapshot belongs to a particular world or
                // actor.
                s.Committed = committed.AsReadOnly(); s.Digest = Text(r,64); return ms.Position==ms.Length && s.Schema==1 && s.Digest.Length==64 && s.Digest==FishingReceiptGuard.Digest(s) && FishingReceiptGuard.Restore(s,s.World,s.Actor,s.Run,s.Fish,s.Item,s.MaximumUnits,s.MaximumReceipts)!=null?s:null; } }
            catch { return null; }
        }
        /// <summary>
        /// Byte-for-byte comparison in which a null on either side counts as different.
        /// </summary>
        public static bool Same(byte[] a, byte[] b) { if (a==null||b==null||a.Length!=b.Length) return false; for (int i=0;i<a.Length;i++) if (a[i]!=b[i]) return false; return true; }
        /// <summary>
        /// Limits are applied after the string is read; an overlong or NUL-containing string
        /// throws, so Decode returns null.
        /// </summary>
        static string Text(BinaryReader r, int limit){ string s=r.ReadString(); if(s.Length>limit||s.IndexOf('\0')>=0)throw new InvalidDataException(); return s; }
        static bool Boolean(BinaryReader r){ byte b=r.ReadByte(); if(b>1)throw new InvalidDataException(); return b==1; }
        /// <summary>
        /// Scope fields go in the order World, Actor, Run, Attempt, Fish, Item, FloatId, FishId,
        /// and the reader passes them to the FishingCatchScope constructor in that same order.
        /// </summary>
        static void Scope(BinaryWriter w,FishingCatchScope s){w.Write(s.World);w.Write(s.Actor);w.Write(s.Run);w.Write(s.Attempt);w.Write(s.Fish);w.Write(s.Item);w.Write(s.FloatId);w.Write(s.FishId);} static FishingCatchScope Scope(BinaryReader r){return new FishingCatchScope(Text(r,64),Text(r,64),Text(r,64),Text(r,96),Text(r,96),Text(r,96),Text(r,128),Text(r,128));}
    }
    public sealed class FishingRuntimeGate { public bool Enabled, ExactActor, LocalOwner, SinglePlayer, Permission, StateReady, Alive, ThreatFresh, Threat, Night, Pending, InventoryHeld, Grounded, Swimming; }
    public static class FishingRuntimeRules
    {
        /// <summary>
        /// The first failing check wins. A stale threat reading reports ThreatUnknown before the
        /// threat flag is consulted, and Ready needs the actor grounded and not swimming.
        /// </summary>
        public static FishingRuntimeAdmission Admit(FishingRuntimeGate g)
        { if(g==null||!g.Enabled)return FishingRuntimeAdmission.Disabled;if(!g.ExactActor)return FishingRuntimeAdmission.WrongActor;if(!g.LocalOwner)return FishingRuntimeAdmission.Owner;if(!g.SinglePlayer)return FishingRuntimeAdmission.Peers;if(!g.Permission)return FishingRuntimeAdmission.Permission;if(!g.StateReady)return FishingRuntimeAdmission.State;if(!g.Alive)return FishingRuntimeAdmission.Dead;if(!g.ThreatFresh)return FishingRuntimeAdmission.ThreatUnknown;if(g.Threat)return FishingRuntimeAdmission.Threat;if(g.Night)return FishingRuntimeAdmission.Night;if(g.Pending)return FishingRuntimeAdmission.Pending;if(g.InventoryHeld)return FishingRuntimeAdmission.Inventory;if(!g.Grounded||g.Swimming)return FishingRuntimeAdmission.Shore;return FishingRuntimeAdmission.Ready; }
        /// <summary>
        /// Cost interpolates a base toward base times skillMultiplier by skill, plus an
        /// interpolated idle cost while hooked; distance interpolates pull speed and is halved
        /// while escaping. With dt 0.1, skill 0.5, pullCost 10, multiplier 0.5, hooked fish cost 2
        /// at quality 3, idle 1 and skilled idle 0, the base is 16 and the cost is 0.1 × 12 + 0.1 ×
        /// 0.5 = 1.25. Outputs are set before the final range check, so they hold values even when
        /// it returns false.
        /// </summary>
        public static bool TryReelPrice(double dt,double skill,double pullCost,double skillMultiplier,bool hooked,double fishCost,int quality,double idleCost,double idleCostSkilled,double pullSpeed,double pullSpeedSkilled,bool escaping,out double rawCost,out double distance)
        { rawCost=distance=0;if(!Positive(dt)||dt>.25||!Nonnegative(skill)||skill>1||!Nonnegative(pullCost)||!Nonnegative(skillMultiplier)||!Nonnegative(fishCost)||quality<1||quality>65535||!Nonnegative(idleCost)||!Nonnegative(idleCostSkilled)||!Positive(pullSpeed)||!Positive(pullSpeedSkilled))return false;double baseCost=pullCost+(hooked?fishCost*quality:0);rawCost=dt*(baseCost+(baseCost*skillMultiplier-baseCost)*skill);if(hooked)rawCost+=dt*(idleCost+(idleCostSkilled-idleCost)*skill);distance=dt*(pullSpeed+(pullSpeedSkilled-pullSpeed)*skill)/(escaping?2:1);return Nonnegative(rawCost)&&rawCost<=100000&&Positive(distance)&&distance<=10000; }
        /// <summary>
        /// Takes the flatter of the two launch angles that reach the target, using tan θ = (v² −
        /// √(v⁴ − g(gx² + 2yv²)))/(gx), then splits speed into components. A negative discriminant
        /// means the target is out of range. Speed 10, gravity 10, horizontal 10 and vertical 0
        /// give slope 1, so both components are about 7.07.
        /// </summary>
        public static bool TryBallisticAim(double speed,double gravity,double horizontal,double vertical,out double horizontalSpeed,out double verticalSpeed)
        { horizontalSpeed=verticalSpeed=0;if(!Positive(speed)||speed>10000||!Positive(gravity)||gravity>1000||!Positive(horizontal)||horizontal>10000||!Finite(vertical)||Math.Abs(vertical)>10000)return false;double speedSquared=speed*speed,root=speedSquared*speedSquared-gravity*(gravity*horizontal*horizontal+2*vertical*speedSquared);if(!Nonnegative(root))return false;double slope=(speedSquared-Math.Sqrt(root))/(gravity*horizontal);horizontalSpeed=speed/Math.Sqrt(1+slope*slope);verticalSpeed=horizontalSpeed*slope;return Positive(horizontalSpeed)&&Finite(verticalSpeed); }
        static bool Finite(double v){return !double.IsNaN(v)&&!double.IsInfinity(v);}static bool Nonnegative(double v){return Finite(v)&&v>=0;}static bool Positive(double v){return Finite(v)&&v>0;}
    }
}
