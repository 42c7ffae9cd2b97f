/*
 * Turns a capability word into a texture level count. The word counts only when its upper 24 bits
 * equal a fixed tag, and its low bits then flag native autogen or managed explicit mipmaps.
 */
namespace CitelnaPrahaLCD;

internal static class OmsiTextureMipSupport
{
    private const uint CapabilityMagicMask = 0xffffff00u;
    private const uint CapabilityMagic = 0x4f480000u;
    private const uint AutogenMipFeature = 1u;
    private const uint ManagedExplicitMipFeature = 2u;
    public const uint AutogenLevelsSentinel = 0x80000000u;
    public const uint ManagedLevelsSentinel = 0x40000000u;
    public const uint StockFallbackLevels = 10u;
    public const uint BaseOnlyFallbackLevels = 1u;

    internal static bool HasNativeAutogen(uint capability) =>
        (capability & CapabilityMagicMask) == CapabilityMagic &&
        (capability & AutogenMipFeature) != 0;

    internal static bool HasManagedExplicitMipmaps(uint capability) =>
        (capability & CapabilityMagicMask) == CapabilityMagic &&
        (capability & ManagedExplicitMipFeature) != 0;

    /// <summary>
    /// Rejects zero and any count that reaches the flag bit, so the count stays in the low 30 bits;
    /// for example, 10 becomes 0x4000000A.
    /// </summary>
    internal static uint EncodeManagedLevels(uint levelCount)
    {
        if (levelCount == 0 || levelCount >= ManagedLevelsSentinel)
            throw new ArgumentOutOfRangeException(nameof(levelCount));
        return ManagedLevelsSentinel | levelCount;
    }

    /// <summary>
    /// Native autogen wins. Otherwise, managed support yields the encoded count of ten, and neither
    /// yields a plain 10.
    /// </summary>
    internal static uint SelectTextureLevels(
        bool hasNativeAutogen,
        bool hasManagedExplicitMipmaps = false) =>
        hasNativeAutogen
            ? AutogenLevelsSentinel
            : (hasManagedExplicitMipmaps
                ? EncodeManagedLevels(StockFallbackLevels)
                : StockFallbackLevels);

    internal static bool HasFullStockChain(uint actualLevels) =>
        actualLevels == StockFallbackLevels;
}
