using OmsiHook;

namespace RalmeTo;

/// <summary>
/// The handler's shared state: one gate serialises every game access, and the active-vehicle
/// generation moves on whenever OMSI reports another player vehicle, another map or its end, so
/// work captured for an older vehicle can tell that it is stale.
/// </summary>
public partial class OmsiHookHandler
{
    private readonly SemaphoreSlim accessGate = new(1, 1);
    private readonly object playerVehicleCacheSync = new();
    private volatile bool disposed;
    private int activeVehicleGeneration;

    private OmsiRoadVehicleInst? cachedPlayerVehicle;
    private int cachedPlayerVehicleIndex = -1;
    private int cachedPlayerVehicleAddress;
    private uint cachedPlayerVehicleIdCode;

    private object? rawMemoryOwner;
    private Func<int, int>? readInt32;
    private Func<int, uint>? readUInt32;
    private Func<int, bool>? readBoolean;

    internal int ActiveVehicleGeneration => Volatile.Read(ref activeVehicleGeneration);

    /// <summary>Raised when OMSI ends; the next AttachToOmsi waits for it again.</summary>
    internal event Action? OmsiExited;

    private void SubscribeOmsiEvents()
    {
        omsi.OnActiveVehicleChanged += HandleActiveVehicleChanged;
        omsi.OnMapChange += HandleMapChange;
        omsi.OnOmsiExited += HandleOmsiExited;
    }

    private void HandleActiveVehicleChanged(object? sender, OmsiRoadVehicleInst vehicle) => AdvanceActiveVehicleGeneration();

    private void HandleMapChange(object? sender, OmsiMap map) => AdvanceActiveVehicleGeneration();

    private void HandleOmsiExited(object? sender, EventArgs e)
    {
        AdvanceActiveVehicleGeneration();
        OmsiExited?.Invoke();
    }

    private void AdvanceActiveVehicleGeneration()
    {
        Interlocked.Increment(ref activeVehicleGeneration);
        InvalidatePlayerVehicleCache();
    }

    /// <summary>
    /// The synchronous counterpart of RunExclusiveAsync: the token only cancels the wait for the
    /// gate.
    /// </summary>
    internal void RunExclusive(Action action, CancellationToken cancellationToken)
    {
        accessGate.Wait(cancellationToken);
        try
        {
            action();
        }
        finally
        {
            accessGate.Release();
        }
    }

    /// <summary>
    /// Writes the variable only while the vehicle is still the player vehicle with that IDCode
    /// under the given generation. The caller holds the gate. A failed write returns false.
    /// </summary>
    internal bool TrySetActiveVehicleVariable(
        OmsiRoadVehicleInst vehicle,
        uint vehicleIdCode,
        int expectedGeneration,
        string name,
        float value)
    {
        if (disposed || !IsExpectedActiveVehicle(vehicle, vehicleIdCode, expectedGeneration))
            return false;
        try
        {
            vehicle.SetVariable(name, value);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Waits for the game work in flight, then detaches from OMSI. Later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        accessGate.Wait();
        try
        {
            if (disposed)
                return;
            disposed = true;
            omsi.OnActiveVehicleChanged -= HandleActiveVehicleChanged;
            omsi.OnMapChange -= HandleMapChange;
            omsi.OnOmsiExited -= HandleOmsiExited;
            InvalidatePlayerVehicleCache();
            omsi.Dispose();
        }
        finally
        {
            accessGate.Release();
        }
    }
}
