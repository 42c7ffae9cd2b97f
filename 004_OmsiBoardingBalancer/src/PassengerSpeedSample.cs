/*
 * Defines two immutable value records: an identity made of an address, a pointer slot and an
 * instance id code, and a speed sample that pairs such an identity with two flags and two speeds.
 * Equality compares every property, so samples with the same identity but different speeds are not
 * equal.
 */
using System;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using OmsiHook;

namespace OmsiBoardingBalancer
{
    internal readonly record struct PassengerSpeedIdentity : IEquatable<PassengerSpeedIdentity>
    {
        private const int MinimumAddress = 1000;
        private const int MinimumPointerSlot = 1000;

        /// <summary>
        /// The constructor accepts any values without checking them, so callers must test IsValid
        /// themselves.
        /// </summary>
        public PassengerSpeedIdentity(int Address, int PointerSlot, uint InstanceIdCode)
        {
            this.Address = Address;
            this.PointerSlot = PointerSlot;
            this.InstanceIdCode = InstanceIdCode;
        }

        public int Address { get; init; }
        public int PointerSlot { get; init; }
        public uint InstanceIdCode { get; init; }
        /// <summary>
        /// Both integers must be at least 1000 and the id code nonzero; for example an Address of
        /// 999 or a negative slot makes the identity invalid.
        /// </summary>
        public bool IsValid => Address >= MinimumAddress &&
                               PointerSlot >= MinimumPointerSlot &&
                               InstanceIdCode != 0;

        /// <summary>
        /// Lets callers write var (address, slot, id) = identity, with the parts in declared order.
        /// </summary>
        public void Deconstruct(out int Address, out int PointerSlot, out uint InstanceIdCode)
        {
            Address = this.Address;
            PointerSlot = this.PointerSlot;
            InstanceIdCode = this.InstanceIdCode;
        }
    }

    internal readonly record struct PassengerSpeedSample : IEquatable<PassengerSpeedSample>
    {
        /// <summary>
        /// Neither the flags nor the speeds are clamped or checked against each other here.
        /// </summary>
        public PassengerSpeedSample(
            PassengerSpeedIdentity Identity,
            bool IsEligible,
            bool IsActivelyWalking,
            float MaxSpeed,
            float DesiredSpeed)
        {
            this.Identity = Identity;
            this.IsEligible = IsEligible;
            this.IsActivelyWalking = IsActivelyWalking;
            this.MaxSpeed = MaxSpeed;
            this.DesiredSpeed = DesiredSpeed;
        }

        public PassengerSpeedIdentity Identity { get; init; }
        public bool IsEligible { get; init; }
        public bool IsActivelyWalking { get; init; }
        public float MaxSpeed { get; init; }
        public float DesiredSpeed { get; init; }

        public void Deconstruct(
            out PassengerSpeedIdentity Identity,
            out bool IsEligible,
            out bool IsActivelyWalking,
            out float MaxSpeed,
            out float DesiredSpeed)
        {
            Identity = this.Identity;
            IsEligible = this.IsEligible;
            IsActivelyWalking = this.IsActivelyWalking;
            MaxSpeed = this.MaxSpeed;
            DesiredSpeed = this.DesiredSpeed;
        }
    }
}
