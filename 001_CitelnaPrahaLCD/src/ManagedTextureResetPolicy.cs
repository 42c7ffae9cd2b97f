/*
 * Decides whether a reset-resilient managed texture may replace its last valid image.
 */
namespace CitelnaPrahaLCD;

/// <summary>
/// Encapsulates when a reset-resilient managed texture can replace its last
/// valid image.
/// </summary>
internal static class ManagedTextureResetPolicy
{
    public static bool CanPromote(
        bool resetResilientManagedTexture,
        bool wasPublished,
        int sourceGeneration,
        int currentGeneration,
        bool pendingOperationDrained,
        bool currentContextIsStable,
        bool ownerDeviceVerified,
        bool liveBindingsVerified)
    {
        // All eight conditions must hold: a published texture from a non-negative generation that
        // differs from the current one (for example source 2, current 3), drained pending work, a
        // stable context and verified device and bindings.
        return resetResilientManagedTexture &&
               wasPublished &&
               sourceGeneration >= 0 &&
               sourceGeneration != currentGeneration &&
               pendingOperationDrained &&
               currentContextIsStable &&
               ownerDeviceVerified &&
               liveBindingsVerified;
    }
}
