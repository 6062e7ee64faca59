// Stand-in for the game: DestructibleType, what kind of thing a hit lands on.
using System;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
