namespace Altarex.Valheim.LivingCompanion.Core.Knowledge;

/// <summary>What an acquisition graph node stands for.</summary>
public enum NodeSubject
{
    Item,
    Piece,
}
