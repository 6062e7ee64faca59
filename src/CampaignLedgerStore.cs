/*
 * Stores per-world campaign bytes as Base64 text in the local player's m_customData, keyed by the
 * world id in hex. Each call checks the owner first. Nothing is read, written or cleared unless
 * world and commander are nonzero and commander is the local player's id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Altarex.Valheim.LivingCompanion.Core;
using UnityEngine;

namespace Altarex.Valheim.LivingCompanion;

internal static class CampaignLedgerStore
{
    internal const string Prefix = "altarex.lc.campaign.";
    internal static string Key(long world) => Prefix + world.ToString("X", CultureInfo.InvariantCulture);
    private static Player Owner(long world,long commander)=>Player.m_localPlayer!=null&&world!=0&&commander!=0&&Player.m_localPlayer.GetPlayerID()==commander&&Player.m_localPlayer.m_customData!=null?Player.m_localPlayer:null;
    internal static byte[] Read(long world,long commander){var p=Owner(world,commander);return p!=null&&p.m_customData.TryGetValue(Key(world),out string v)&&!string.IsNullOrEmpty(v)?TryDecode(v):null;}
    /// <summary>
    /// Empty input or input over 49,152 bytes is refused. A true result means the stored entry read
    /// back to bytes that CampaignCodec.Same accepts.
    /// </summary>
    internal static bool Write(long world,long commander,byte[] bytes){var p=Owner(world,commander);if(p==null||bytes==null||bytes.Length==0||bytes.Length>49_152)return false;p.m_customData[Key(world)]=Convert.ToBase64String(bytes);return CampaignCodec.Same(bytes,Read(world,commander));}
    internal static void Clear(long world,long commander){var p=Owner(world,commander);if(p!=null)p.m_customData.Remove(Key(world));}
    private static byte[] TryDecode(string v){try{return Convert.FromBase64String(v);}catch(FormatException){return null;}}
}
