using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The camp's wishes as switches. Wanted turns them into CampParts.
    /// </summary>
    public sealed class CampOptions
    {
        // The fire is part of the camp by default.
        public bool Fire = true;
        public bool Chest;
        public bool Bed;
        public bool Torch;
        public bool Forge;
        public bool Smelter;
        /// <summary>
        /// Walls are allowed unless a wish refuses them.
        /// </summary>
        public bool AllowWalls = true;
        // Put a roof over the fire.

        public bool FireRoof;

        // What the camp is set for, as CampParts; bench and roof are always wanted.
        public CampParts Wanted
        {
            get
            {
                var wanted = CampParts.Bench | CampParts.Roof;
                if (Fire) wanted |= CampParts.Fire;
                if (Chest) wanted |= CampParts.Chest;
                if (Bed) wanted |= CampParts.Bed;
                if (Torch) wanted |= CampParts.Torch;
                if (Forge) wanted |= CampParts.Forge;
                if (Smelter) wanted |= CampParts.Smelter;
                return wanted;
            }
        }

        /// <summary>
        /// Every field is a value type, so the copy shares nothing with the original.
        /// </summary>
        public CampOptions Clone() => (CampOptions)MemberwiseClone();

        // A full camp has a fire, a chest and a bed.
        public static bool IsFullCamp(CampParts parts)
            => (parts & (CampParts.Fire | CampParts.Chest | CampParts.Bed))
                == (CampParts.Fire | CampParts.Chest | CampParts.Bed);

        /// <summary>
        /// No torch, forge or smelter. Walls stay allowed.
        /// </summary>
        public static CampOptions Full() => new CampOptions
        {
            Fire = true, Bed = true, Chest = true, FireRoof = true
        };

        /// <summary>
        /// Bench and roof in the parts are ignored, since Wanted always adds them. AllowWalls keeps
        /// its default.
        /// </summary>
        public static CampOptions FromParts(CampParts parts) => new CampOptions
        {
            Fire = (parts & CampParts.Fire) != 0,
            Chest = (parts & CampParts.Chest) != 0,
            Bed = (parts & CampParts.Bed) != 0,
            Torch = (parts & CampParts.Torch) != 0,
            Forge = (parts & CampParts.Forge) != 0,
            Smelter = (parts & CampParts.Smelter) != 0,
            // Only a full camp gets the roof over its fire.
            FireRoof = IsFullCamp(parts),
        };

        // Options from the comma-separated wishes of a camp order; no words means a full camp.
        //   Unknown words are ignored.
        public static CampOptions FromWishes(string resource)
        {
            // Words are neither trimmed nor case-folded, so " bed" or "Bed" does not match "bed".
            string[] words = (resource ?? "").Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries);
            bool Has(string word) => Array.IndexOf(words, word) >= 0;
            if (words.Length == 0)
                return Full();
            bool nofire = Has("nofire"), nobed = Has("nobed"), nochest = Has("nochest");
            // Naming any extra makes the camp small.
            bool small = Has("small") || Has("bed") || Has("chest")
                || Has("torch") || Has("forge") || Has("smelter");
            var options = new CampOptions
            {
                Fire = !nofire,
                Torch = Has("torch"),
                AllowWalls = !Has("nowalls"),
                Forge = Has("forge"),
                Smelter = Has("smelter"),
            };
            // A small camp gets only the extras named; otherwise the big camp minus what is refused.
            options.Bed = small ? Has("bed") && !nobed : !nobed && !nofire;
            // With no extras, "nofire" alone gives a chest but no bed and no fire.
            options.Chest = (small ? Has("chest") : true) && !nochest;
            // A bed forces the fire, so "bed,nofire" still gets a fire.
            if (options.Bed) options.Fire = true;
            // The fire roof follows from the final switches, so it appears only when fire, chest
            // and bed are all on.
            options.FireRoof = IsFullCamp(options.Wanted);
            return options;
        }
    }

    // A place a camp site must keep away from.

    public sealed class CampDanger
    {
        public float X, Z;
        /// <summary>
        /// Keep-away distance, 35 by default.
        /// </summary>
        public float Radius = 35f;

        public CampDanger() { }
        public CampDanger(float x, float z, float radius = 35f) { X = x; Z = z; Radius = radius; }
    }

    // A piece already standing in the world.

    public sealed class CampStandingPiece
    {
        public float X, Y, Z;
        public string Prefab = "";

        public CampStandingPiece() { }
        public CampStandingPiece(string prefab, float x, float y, float z)
        {
            Prefab = prefab;
            X = x; Y = y; Z = z;
        }
    }
}
