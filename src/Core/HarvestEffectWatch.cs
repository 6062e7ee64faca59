/*
 * Counts landed swings in a row whose health reading fails to drop by over 1e-4, and returns true
 * at eight. The first finite reading only sets the baseline, and a non-finite reading resets the
 * count.
 */
namespace Altarex.Valheim.LivingCompanion.Core;
public sealed class HarvestEffectWatch
{public const int FutileSwings=8;private int run;private float last=float.NaN;public int Run=>run;public void Reset(){last=float.NaN;run=0;}public bool ObserveLandedSwing(float health){if(float.IsNaN(health)||float.IsInfinity(health)){Reset();return false;}if(float.IsNaN(last)){last=health;run=0;return false;}if(health<last-1e-4f)run=0;else run++;last=health;return run>=FutileSwings;}}
