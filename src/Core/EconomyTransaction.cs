/*
 * Applies a mutation and keeps it only when verify passes. Otherwise it restores, and any
 * exception is rethrown after the restore.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core;
public static class EconomyTransaction{public static bool Execute(Action mutate,Func<bool>verify,Action restore){try{mutate();if(verify())return true;}catch{restore();throw;}restore();return false;}}
