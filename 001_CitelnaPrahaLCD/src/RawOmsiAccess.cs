/*
 * Reads raw values from the running OMSI process through OmsiHook's non-public memory object,
 * which Initialize takes by reflection from the Globals object and which must be set before any
 * read succeeds. Read<T> finds that object's generic ReadMemory<T>(int) method once per value type
 * and caches a bound delegate under a lock. The player's vehicle is identified by a token read
 * twice and kept only when both reads agree, and IsCurrent and IsRearCurrent re-read it so callers
 * can tell whether a token they hold still matches. Read failures are caught and turned into
 * default, false or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OmsiHook;

namespace CitelnaPrahaLCD;

internal sealed class RawOmsiAccess
{
    private const int RoadVehiclesAddress = 0x0086_1508;
    private const int PlayerVehicleIndexAddress = 0x0086_1740;
    private const int VehicleIdCodeOffset = 0x01E4;
    private const int VehicleMarkedForKillingOffset = 0x025C;
    private const int ScriptParentOffset = 0x08C0;
    private const int HourAddress = 0x0086_176C;
    private const int MinuteAddress = 0x0086_176D;
    private const int SecondAddress = 0x0086_1770;

    /// <summary>
    /// Both lookups yield null if OmsiHook has no such non-public property, and the methods that
    /// use them then report failure instead of throwing.
    /// </summary>
    private static readonly PropertyInfo? ObjectAddressProperty =
        typeof(OmsiObject).GetProperty("Address", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly PropertyInfo? ObjectMemoryProperty =
        typeof(OmsiObject).GetProperty("Memory", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly object delegateSync = new();
    /// <summary>
    /// Each entry is a Func&lt;int, T&gt; bound to the current memory object, keyed by T.
    /// </summary>
    private readonly Dictionary<Type, Delegate> readDelegates = [];
    private object? memory;

    public bool Initialize(OmsiHook.OmsiHook omsi)
    {
        ArgumentNullException.ThrowIfNull(omsi);
        try
        {
            memory = ObjectMemoryProperty?.GetValue(omsi.Globals);
            // Cached delegates are bound to the previous memory object, so they are dropped
            // whenever the object is replaced.
            lock (delegateSync) readDelegates.Clear();
            return memory is not null;
        }
        catch
        {
            memory = null;
            return false;
        }
    }

    public PlayerVehicleToken ReadStablePlayerToken()
    {
        try
        {
            // A second read that must equal the first rejects a token taken while the vehicle list
            // was changing.
            PlayerVehicleToken first = ReadPlayerTokenOnce();
            if (!first.IsUsable) return default;
            PlayerVehicleToken second = ReadPlayerTokenOnce();
            return first == second ? first : default;
        }
        catch
        {
            return default;
        }
    }

    public bool IsCurrent(PlayerVehicleToken expected)
    {
        if (!expected.IsUsable) return false;
        PlayerVehicleToken actual = ReadStablePlayerToken();
        return actual == expected;
    }

    public bool IsVehicleCurrent(int address, uint idCode)
    {
        // Values below 1000 are rejected as addresses before any memory is read.
        if (memory is null || address < 1000 || idCode == 0) return false;
        try
        {
            return Read<uint>(address + VehicleIdCodeOffset) == idCode &&
                   !Read<bool>(address + VehicleMarkedForKillingOffset);
        }
        catch
        {
            return false;
        }
    }

    public bool IsRearCurrent(PlayerVehicleToken front, RearVehicleTarget rear)
    {
        if (!IsCurrent(front) || !IsVehicleCurrent(rear.Address, rear.IdCode)) return false;
        try
        {
            // Front and rear are checked again after the parent is read, so a change during these
            // reads makes the result false.
            int parent = Read<int>(rear.Address + ScriptParentOffset);
            return parent == front.Address && IsCurrent(front) && IsVehicleCurrent(rear.Address, rear.IdCode);
        }
        catch
        {
            return false;
        }
    }

    public bool TryReadClock(out int hour, out int minute)
    {
        return TryReadClock(out hour, out minute, out _);
    }

    public bool TryReadClock(out int hour, out int minute, out double serviceSeconds)
    {
        try
        {
            hour = Read<byte>(HourAddress);
            minute = Read<byte>(MinuteAddress);
            float exactSecond = Read<float>(SecondAddress);
            // The second is accepted up to just under 61, and anything outside these ranges goes
            // to the catch block, which zeroes all outputs.
            if (hour is < 0 or > 23 || minute is < 0 or > 59 || !float.IsFinite(exactSecond) ||
                exactSecond is < 0 or >= 61f)
            {
                throw new InvalidDataException("OMSI clock is invalid.");
            }
            // For 07:05 and 30.5 seconds this gives 25200 + 300 + 30.5 = 25530.5; a second of 60.4
            // is clamped to 59.999, so the value stays inside the minute.
            serviceSeconds = hour * 3600.0 + minute * 60.0 + Math.Clamp(exactSecond, 0f, 59.999f);
            return true;
        }
        catch
        {
            hour = 0;
            minute = 0;
            serviceSeconds = 0;
            return false;
        }
    }

    public int GetObjectAddress(OmsiObject? value)
    {
        // Returns 0 for a null or IsNull object, or when the Address property was not found.
        if (value is null || value.IsNull || ObjectAddressProperty is null) return 0;
        try
        {
            return ObjectAddressProperty.GetValue(value) is int address ? address : 0;
        }
        catch
        {
            return 0;
        }
    }

    private PlayerVehicleToken ReadPlayerTokenOnce()
    {
        if (memory is null) return default;
        int playerIx = Read<int>(PlayerVehicleIndexAddress);
        if (playerIx < 0) return default;
        int roadVehicles = Read<int>(RoadVehiclesAddress);
        // Each pointer in the chain must be at least 1000, and the count must lie between 0 and
        // 16384 with the player index below it.
        if (roadVehicles < 1000) return default;
        int array = Read<int>(roadVehicles + 0x28);
        if (array < 1000) return default;
        int count = Read<int>(array + 0x08);
        int vehicles = Read<int>(array + 0x04);
        if (vehicles < 1000 || count is < 0 or > 16_384 || playerIx >= count) return default;

        // Entries are 4 bytes wide, so player index 2 reads from vehicles + 8.
        int vehicleAddress = Read<int>(vehicles + playerIx * 4);
        if (vehicleAddress < 1000) return default;
        uint idCode = Read<uint>(vehicleAddress + VehicleIdCodeOffset);
        bool marked = Read<bool>(vehicleAddress + VehicleMarkedForKillingOffset);
        // The returned token always carries marked as false, since marked vehicles give default.
        return idCode == 0 || marked ? default : new PlayerVehicleToken(playerIx, vehicleAddress, idCode, marked);
    }

    private T Read<T>(int address) where T : unmanaged
    {
        object owner = memory ?? throw new InvalidOperationException("OMSI memory is not initialized.");
        Delegate? reader;
        lock (delegateSync)
        {
            if (!readDelegates.TryGetValue(typeof(T), out reader))
            {
                // Only a generic method named ReadMemory with a single int parameter qualifies.
                MethodInfo? boundMethod = owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(candidate => candidate.Name == "ReadMemory" &&
                                                 candidate.IsGenericMethodDefinition &&
                                                 candidate.GetParameters() is { Length: 1 } parameters &&
                                                 parameters[0].ParameterType == typeof(int));
                if (boundMethod is null) throw new MissingMethodException(owner.GetType().FullName, "ReadMemory<T>(int)");
                MethodInfo method = boundMethod.MakeGenericMethod(typeof(T));
                reader = method.CreateDelegate(typeof(Func<int, T>), owner);
                readDelegates[typeof(T)] = reader;
            }
        }
        // The delegate is called outside the lock, so only the cache lookup is serialized.
        return ((Func<int, T>)reader)(address);
    }
}
