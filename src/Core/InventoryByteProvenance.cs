/*
 * Keeps a copy of raw inventory bytes together with the image they were loaded into and the exact
 * bit patterns of item durabilities. Resolve hands back a copy of those original bytes only while
 * the current image matches the loaded one byte for byte and every durability matches bit for bit;
 * otherwise it returns the current image. Remember must run first, and Clear drops the state.
 */
using System;

namespace Altarex.Valheim.LivingCompanion.Core;

// Хранит исходные байты рюкзака и отдаёт их, пока загруженный образ и прочность
// предметов не изменились.
public sealed class InventoryByteProvenance
{
    private byte[] original;
    private byte[] loadedImage;
    private int[] durabilityBits = Array.Empty<int>();

    public void Clear()
    {
        original = loadedImage = null!;
        durabilityBits = Array.Empty<int>();
    }

    public void Remember(byte[] source, byte[] nativeImage, float[] durability)
    {
        original = (byte[])source.Clone();
        loadedImage = (byte[])nativeImage.Clone();
        durabilityBits = new int[durability.Length];
        // Durabilities are compared as bit patterns, so 0 and -0 count as different while
        // identical NaN patterns count as equal.
        for (var i = 0; i < durability.Length; i++)
            durabilityBits[i] = BitConverter.SingleToInt32Bits(durability[i]);
    }

    public byte[] Resolve(byte[] currentImage, float[] durability)
    {
        if (original == null || loadedImage == null
            || durability.Length != durabilityBits.Length || !Same(loadedImage, currentImage))
        {
            return currentImage;
        }
        for (var i = 0; i < durability.Length; i++)
            if (BitConverter.SingleToInt32Bits(durability[i]) != durabilityBits[i]) return currentImage;
        // A copy is returned, so callers cannot alter the remembered bytes.
        return (byte[])original.Clone();
    }

    private static bool Same(byte[] first, byte[] second)
    {
        if (first.Length != second.Length) return false;
        for (var i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
        return true;
    }
}
