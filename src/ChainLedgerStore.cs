/*
 * Stores a boss-chain byte record and a companion npc string per world in the local player's
 * m_customData. It uses the same owner check as the campaign store: world and commander must be
 * nonzero, and commander must equal the local player's id.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Reflection; using Altarex.Valheim.LivingCompanion.Core; using UnityEngine;
namespace Altarex.Valheim.LivingCompanion;
internal static class ChainLedgerStore
{
 internal const string Prefix="altarex.lc.bosschain.";
 /// <summary>
 /// World 255 gives the key altarex.lc.bosschain.FF.
 /// </summary>
 internal static string Key(long world)=>Prefix+world.ToString("X",CultureInfo.InvariantCulture);
 private static Player Owner(long world,long commander)=>Player.m_localPlayer!=null&&world!=0&&commander!=0&&Player.m_localPlayer.GetPlayerID()==commander&&Player.m_localPlayer.m_customData!=null?Player.m_localPlayer:null;
 /// <summary>
 /// The npc entry sits beside the chain entry, for example altarex.lc.bosschain.FF.npc for world
 /// 255.
 /// </summary>
 internal static string NpcKey(long world)=>Key(world)+".npc";
 /// <summary>
 /// Returns an empty string, never null, when there is no owner or no entry.
 /// </summary>
 internal static string ReadNpc(long world,long commander){Player p=Owner(world,commander);return p!=null&&p.m_customData.TryGetValue(NpcKey(world),out string v)&&v!=null?v:"";}
 internal static byte[] Read(long world,long commander){var p=Owner(world,commander);return p!=null&&p.m_customData.TryGetValue(Key(world),out string v)&&!string.IsNullOrEmpty(v)?TryDecode(v):null;}
 /// <summary>
 /// The npc string is stored before the bytes and is not undone if the read-back check fails, so a
 /// false return can still leave both entries written.
 /// </summary>
 internal static bool Write(long world,long commander,byte[] bytes,string npc){var p=Owner(world,commander);if(p==null||bytes==null||bytes.Length==0||bytes.Length>8192||string.IsNullOrEmpty(npc)||npc.Length>64)return false;p.m_customData[NpcKey(world)]=npc;p.m_customData[Key(world)]=Convert.ToBase64String(bytes);return CampaignBossChainCodec.Same(bytes,Read(world,commander));}
 internal static void Clear(long world,long commander){var p=Owner(world,commander);if(p==null)return;p.m_customData.Remove(Key(world));p.m_customData.Remove(NpcKey(world));}
 private static byte[] TryDecode(string v){try{return Convert.FromBase64String(v);}catch(FormatException){return null;}}
}
