/*
 * Finds the player's vehicle by reading the player index and the road-vehicle table straight from
 * process memory, then hands out OmsiHook's Globals.PlayerVehicle object only when its native
 * address, the table entry and the vehicle's id code all agree. TryGetCurrent caches a confirmed
 * match and reuses it while memory still points at it; IsCurrent lets callers recheck a vehicle
 * and id code they got earlier. Memory is read through ReadMemory delegates bound by reflection.
 * Every public member works under one lock, and vehicle, map, exit and D3D-context events drop the
 * cache and the confirmation state.
 */
using System;
using System.Linq;
using System.Reflection;

using OmsiHook;

namespace RalmeTo.Mapy
{
    /// <summary>
    /// Resolves OMSI's stable player-vehicle index instead of trusting the
    /// bridge's global pointer field, which is not a reliable ownership source.
    /// </summary>
    internal sealed class PlayerVehicleResolver : IDisposable
    {
        private const int RoadVehiclesAddress = 0x0086_1508;
        private const int PlayerVehicleIndexAddress = 0x0086_1740;
        private const int VehicleIdCodeOffset = 0x01E4; // = 484
        private const int VehicleMarkedForKillingOffset = 0x025C; // = 604
        /// <summary>
        /// A table count above this is taken as a bad read and makes the lookup fail.
        /// </summary>
        private const int MaxRuntimeInstances = 16384;
        /// <summary>
        /// Both properties are looked up including non-public members; if one isn't found it stays
        /// null and the reads that use it fail rather than throw.
        /// </summary>
        private static readonly PropertyInfo OmsiObjectAddressProperty = typeof(OmsiObject).GetProperty(
            "Address", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly PropertyInfo OmsiObjectMemoryProperty = typeof(OmsiObject).GetProperty(
            "Memory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        private readonly OmsiHook.OmsiHook omsi;
        /// <summary>
        /// Every path that clears the cache after a failed or changed read also resets this gate,
        /// so a different vehicle has to pass Observe again from the start.
        /// </summary>
        private readonly VehicleIdentityConfirmationGate identityConfirmation = new VehicleIdentityConfirmationGate();
        /// <summary>
        /// The memory object the three delegates are bound to; they are rebuilt when Globals
        /// returns a different instance.
        /// </summary>
        private object rawMemoryOwner;
        private Func<int, int> readInt32;
        private Func<int, uint> readUInt32;
        private Func<int, bool> readBoolean;
        /// <summary>
        /// Last vehicle handed out by TryGetCurrent, with the index, address and id code it was
        /// confirmed against; reused only while all three still match live memory.
        /// </summary>
        private OmsiRoadVehicleInst cachedVehicle;
        private int cachedPlayerIndex = -1;
        private int cachedVehicleAddress;
        private uint cachedVehicleIdCode;
        private bool disposed;
        private readonly object sync = new object();

        public PlayerVehicleResolver(OmsiHook.OmsiHook omsiHook)
        {
            omsi = omsiHook ?? throw new ArgumentNullException(nameof(omsiHook));
            omsi.OnActiveVehicleChanged += Omsi_OnActiveVehicleChanged;
            omsi.OnOmsiExited += Omsi_OnOmsiExited;
            omsi.OnOmsiGotD3DContext += Omsi_OnD3DContextChanged;
            omsi.OnOmsiLostD3DContext += Omsi_OnD3DContextChanged;
            omsi.OnMapChange += Omsi_OnMapChange;
        }

        /// <summary>
        /// Returns the player vehicle and its id code, or false with null and 0. Order matters:
        /// read the live identity, try the cache, let the confirmation gate observe the tuple,
        /// fetch the pooled object, then read the identity again and require it unchanged before
        /// caching.
        /// </summary>
        public bool TryGetCurrent(out OmsiRoadVehicleInst vehicle, out uint vehicleIdCode)
        {
            vehicle = null;
            vehicleIdCode = 0;

            lock (sync)
            {
                // An unreadable vehicle or one marked for killing drops everything, so the next
                // vehicle starts unconfirmed.
                if (disposed || !TryReadPlayerVehicleIdentity(
                        out int playerIndex,
                        out int vehicleAddress,
                        out uint currentVehicleIdCode,
                        out bool markedForKilling) || markedForKilling)
                {
                    ClearCacheCore();
                    identityConfirmation.Reset();
                    return false;
                }

                // The cached object's own address must still equal the table entry as well; any
                // mismatch falls through to a fresh lookup.
                if (cachedVehicle != null
                    && cachedPlayerIndex == playerIndex
                    && cachedVehicleAddress == vehicleAddress
                    && cachedVehicleIdCode == currentVehicleIdCode
                    && TryGetObjectAddress(cachedVehicle, out int pooledAddress)
                    && pooledAddress == vehicleAddress)
                {
                    vehicle = cachedVehicle;
                    vehicleIdCode = currentVehicleIdCode;
                    return true;
                }

                ClearCacheCore();
                // The pooled object is not fetched while Observe returns false for this tuple, and
                // the cache stays empty until it returns true.
                if (!identityConfirmation.Observe(playerIndex, vehicleAddress, currentVehicleIdCode))
                {
                    return false;
                }

                OmsiRoadVehicleInst pooled;
                try
                {
                    // A throwing getter is treated the same as no vehicle.
                    pooled = omsi.Globals.PlayerVehicle;
                }
                catch
                {
                    pooled = null;
                }

                // The second identity read comes after the object fetch, so a swap between the
                // first read and the fetch is caught instead of cached.
                if (pooled == null
                    || !TryGetObjectAddress(pooled, out int pooledInstanceAddress)
                    || pooledInstanceAddress != vehicleAddress
                    || !TryReadPlayerVehicleIdentity(
                        out int secondIndex,
                        out int secondAddress,
                        out uint secondIdCode,
                        out bool secondMarkedForKilling)
                    || secondMarkedForKilling
                    || secondIndex != playerIndex
                    || secondAddress != vehicleAddress
                    || secondIdCode != currentVehicleIdCode)
                {
                    identityConfirmation.Reset();
                    return false;
                }

                cachedVehicle = pooled;
                cachedPlayerIndex = playerIndex;
                cachedVehicleAddress = vehicleAddress;
                cachedVehicleIdCode = currentVehicleIdCode;
                vehicle = pooled;
                vehicleIdCode = currentVehicleIdCode;
                return true;
            }
        }

        /// <summary>
        /// Zero is rejected up front because TryReadPlayerVehicleIdentity never succeeds with a
        /// zero id code, so it could never match.
        /// </summary>
        public bool IsCurrent(OmsiRoadVehicleInst expectedVehicle, uint expectedVehicleIdCode)
        {
            if (expectedVehicleIdCode == 0)
            {
                return false;
            }

            lock (sync)
            {
                if (disposed
                    || !TryGetObjectAddress(expectedVehicle, out int expectedVehicleAddress)
                    || !TryReadPlayerVehicleIdentity(
                        out int playerIndex,
                        out int currentVehicleAddress,
                        out uint currentVehicleIdCode,
                        out bool markedForKilling))
                {
                    ClearCacheCore();
                    identityConfirmation.Reset();
                    return false;
                }

                // Besides address and id code, the gate must also report the live tuple as
                // confirmed.
                bool matches = !markedForKilling
                    && currentVehicleAddress == expectedVehicleAddress
                    && currentVehicleIdCode == expectedVehicleIdCode
                    && identityConfirmation.IsConfirmed(
                        playerIndex, currentVehicleAddress, currentVehicleIdCode);
                // A mismatch caused by a caller's stale pair, while live memory still equals the
                // cache, keeps the cache; only a change in live memory clears it. For example,
                // with the cache holding index 2 and a caller checking an older vehicle, matches
                // is false but the live tuple equals the cache, so nothing is reset.
                if (!matches
                    && (cachedPlayerIndex != playerIndex
                        || cachedVehicleAddress != currentVehicleAddress
                        || cachedVehicleIdCode != currentVehicleIdCode))
                {
                    ClearCacheCore();
                    identityConfirmation.Reset();
                }
                return matches;
            }
        }

        public void Invalidate()
        {
            lock (sync)
            {
                ClearCacheCore();
                identityConfirmation.Reset();
            }
        }

        /// <summary>
        /// Walks from the player index through the road-vehicle table to the vehicle and its
        /// fields, then reads the chain again. The outs start as index -1, address 0, id 0 and
        /// marked-for-killing true, so a failed read never looks like a live vehicle; a true result
        /// with the flag set lets callers tell a dying vehicle from a broken read.
        /// </summary>
        private bool TryReadPlayerVehicleIdentity(
            out int playerIndex,
            out int vehicleAddress,
            out uint vehicleIdCode,
            out bool markedForKilling)
        {
            playerIndex = -1;
            vehicleAddress = 0;
            vehicleIdCode = 0;
            markedForKilling = true;

            try
            {
                object memory = OmsiObjectMemoryProperty?.GetValue(omsi.Globals);
                if (memory == null || !EnsureRawMemoryReaders(memory))
                {
                    return false;
                }

                playerIndex = readInt32(PlayerVehicleIndexAddress);
                // A negative index means there is no player vehicle.
                if (playerIndex < 0)
                {
                    return false;
                }

                int roadVehiclesAddress = readInt32(RoadVehiclesAddress);
                if (roadVehiclesAddress == 0)
                {
                    return false;
                }

                // Each pointer in the chain is checked for zero before it is followed.
                int roadVehiclesClassInfoAddress = readInt32(roadVehiclesAddress + 0x28);
                if (roadVehiclesClassInfoAddress == 0)
                {
                    return false;
                }

                int pooledInstanceAddress = readInt32(roadVehiclesClassInfoAddress + 0x04);
                int instanceCount = readInt32(roadVehiclesClassInfoAddress + 0x08);
                // The count must lie in 0..MaxRuntimeInstances and the index below it, so the slot
                // read stays inside the table.
                if (pooledInstanceAddress == 0
                    || instanceCount < 0
                    || instanceCount > MaxRuntimeInstances
                    || playerIndex >= instanceCount)
                {
                    return false;
                }

                // Table slots are 4 bytes apart: index 3 reads the pointer at the table start +
                // 12.
                vehicleAddress = readInt32(pooledInstanceAddress + (playerIndex * 4));
                if (!IsPlausibleNativePointer(vehicleAddress))
                {
                    return false;
                }

                vehicleIdCode = readUInt32(vehicleAddress + VehicleIdCodeOffset);
                if (vehicleIdCode == 0)
                {
                    return false;
                }

                markedForKilling = readBoolean(vehicleAddress + VehicleMarkedForKillingOffset);
                // Skips the second pass; callers treat this result as no usable vehicle.
                if (markedForKilling)
                {
                    return true;
                }

                // Confirm the same player-index, full vehicle ID and live-vehicle
                // tuple after reading every later field. A replacement cannot
                // therefore satisfy the first lifetime check with mixed
                // pre- and post-swap data.
                int secondPlayerIndex = readInt32(PlayerVehicleIndexAddress);
                int secondRoadVehiclesAddress = readInt32(RoadVehiclesAddress);
                if (secondPlayerIndex != playerIndex || secondRoadVehiclesAddress == 0)
                {
                    return false;
                }

                int secondRoadVehiclesClassInfoAddress = readInt32(secondRoadVehiclesAddress + 0x28);
                if (secondRoadVehiclesClassInfoAddress == 0)
                {
                    return false;
                }

                int secondPooledInstanceAddress = readInt32(secondRoadVehiclesClassInfoAddress + 0x04);
                int secondInstanceCount = readInt32(secondRoadVehiclesClassInfoAddress + 0x08);
                // Besides the chain itself, the slot, the id code and the kill flag are all read
                // again and must match the first pass.
                if (secondPooledInstanceAddress == 0
                    || secondInstanceCount < 0
                    || secondInstanceCount > MaxRuntimeInstances
                    || secondPlayerIndex >= secondInstanceCount
                    || readInt32(secondPooledInstanceAddress + (secondPlayerIndex * 4)) != vehicleAddress
                    || readUInt32(vehicleAddress + VehicleIdCodeOffset) != vehicleIdCode
                    || readBoolean(vehicleAddress + VehicleMarkedForKillingOffset))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the first ReadMemory&lt;T&gt;(int) on the memory object and closes it over int,
        /// uint and bool. The delegates are reused while the same memory instance comes back
        /// (compared by reference); returns false if no such method exists.
        /// </summary>
        private bool EnsureRawMemoryReaders(object memory)
        {
            if (rawMemoryOwner == memory && readInt32 != null && readUInt32 != null && readBoolean != null)
            {
                return true;
            }

            MethodInfo genericReader = memory.GetType().GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method =>
                    method.Name == "ReadMemory"
                    && method.IsGenericMethodDefinition
                    && method.GetParameters().Length == 1
                    && method.GetParameters()[0].ParameterType == typeof(int));
            if (genericReader == null)
            {
                return false;
            }

            readInt32 = (Func<int, int>)genericReader
                .MakeGenericMethod(typeof(int))
                .CreateDelegate(typeof(Func<int, int>), memory);
            readUInt32 = (Func<int, uint>)genericReader
                .MakeGenericMethod(typeof(uint))
                .CreateDelegate(typeof(Func<int, uint>), memory);
            readBoolean = (Func<int, bool>)genericReader
                .MakeGenericMethod(typeof(bool))
                .CreateDelegate(typeof(Func<int, bool>), memory);
            rawMemoryOwner = memory;
            return true;
        }

        /// <summary>
        /// A null wrapper, IsNull, a missing property, a non-int value or an address below the
        /// plausibility floor all yield false.
        /// </summary>
        private static bool TryGetObjectAddress(OmsiObject obj, out int address)
        {
            address = 0;
            try
            {
                if (obj.IsNull || OmsiObjectAddressProperty == null)
                {
                    return false;
                }

                object value = OmsiObjectAddressProperty.GetValue(obj);
                address = value is int typed ? typed : 0;
                return IsPlausibleNativePointer(address);
            }
            catch
            {
                return false;
            }
        }

        private void ClearCacheCore()
        {
            cachedVehicle = null;
            cachedPlayerIndex = -1;
            cachedVehicleAddress = 0;
            cachedVehicleIdCode = 0;
        }

        /// <summary>
        /// Compares as unsigned, so values 0 to 999 are rejected while negative ints pass as large
        /// unsigned values: -1 becomes 4294967295.
        /// </summary>
        private static bool IsPlausibleNativePointer(int address)
        {
            return unchecked((uint)address) >= 1000u;
        }

        /// <summary>
        /// Each event handler only invalidates; the next TryGetCurrent rebuilds the state from
        /// memory.
        /// </summary>
        private void Omsi_OnActiveVehicleChanged(object sender, OmsiRoadVehicleInst vehicle)
        {
            Invalidate();
        }

        private void Omsi_OnOmsiExited(object sender, EventArgs e)
        {
            Invalidate();
        }

        private void Omsi_OnD3DContextChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        private void Omsi_OnMapChange(object sender, OmsiMap map)
        {
            Invalidate();
        }

        /// <summary>
        /// Only the first call clears state and drops the delegates; afterwards TryGetCurrent and
        /// IsCurrent return false. Unsubscribing happens outside the lock, and each removal
        /// swallows its own exception so one failure doesn't skip the rest.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                ClearCacheCore();
                identityConfirmation.Reset();
                rawMemoryOwner = null;
                readInt32 = null;
                readUInt32 = null;
                readBoolean = null;
            }

            try { omsi.OnActiveVehicleChanged -= Omsi_OnActiveVehicleChanged; } catch { }
            try { omsi.OnOmsiExited -= Omsi_OnOmsiExited; } catch { }
            try { omsi.OnOmsiGotD3DContext -= Omsi_OnD3DContextChanged; } catch { }
            try { omsi.OnOmsiLostD3DContext -= Omsi_OnD3DContextChanged; } catch { }
            try { omsi.OnMapChange -= Omsi_OnMapChange; } catch { }
        }
    }
}
