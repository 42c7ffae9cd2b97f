/*
 * Holds one candidate record of seven values: a human instance, its address, id code, index and
 * path, a pre-target station name and a stop id code. Instances compare, hash and print by all
 * seven values, and can be split back into them with deconstruction. Only the pre-target station
 * can be reassigned after construction, and doing so changes both equality and hash.
 */
using System;
using System.Collections.Generic;
using OmsiHook;

namespace RalmeTo;

/// <summary>
/// A struct, so assignment copies all seven values and editing one copy leaves the others
/// unchanged.
/// </summary>
internal struct WheelchairReusableStandingRiderCandidate : IEquatable<WheelchairReusableStandingRiderCandidate>
{
    /// <summary>
    /// Stores the arguments as given without checks, so null strings are accepted.
    /// </summary>
    public WheelchairReusableStandingRiderCandidate(
        OmsiHumanBeingInst Human,
        int Address,
        uint IdCode,
        int HumanIndex,
        string HumanPath,
        string PreTargetStation,
        uint StopIdCode)
    {
        this.Human = Human;
        this.Address = Address;
        this.IdCode = IdCode;
        this.HumanIndex = HumanIndex;
        this.HumanPath = HumanPath;
        this.PreTargetStation = PreTargetStation;
        this.StopIdCode = StopIdCode;
    }

    public OmsiHumanBeingInst Human { get; init; }
    public int Address { get; init; }
    public uint IdCode { get; init; }
    public int HumanIndex { get; init; }
    public string HumanPath { get; init; }
    /// <summary>
    /// The only settable member; changing it on a copy held as a dictionary key or set entry
    /// changes its hash, so later lookups can miss it.
    /// </summary>
    public string PreTargetStation { get; set; }
    public uint StopIdCode { get; init; }

    /// <summary>
    /// Produces text such as "WheelchairReusableStandingRiderCandidate { Human = …, Address = 5, …
    /// StopIdCode = 9 }". PrintMembers returns true in every case, so the space before the closing
    /// brace is always added.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append("WheelchairReusableStandingRiderCandidate");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Human = ");
        builder.Append(Human);
        builder.Append(", Address = ");
        builder.Append(Address.ToString());
        builder.Append(", IdCode = ");
        builder.Append(IdCode.ToString());
        builder.Append(", HumanIndex = ");
        builder.Append(HumanIndex.ToString());
        builder.Append(", HumanPath = ");
        builder.Append(HumanPath);
        builder.Append(", PreTargetStation = ");
        builder.Append(PreTargetStation);
        builder.Append(", StopIdCode = ");
        builder.Append(StopIdCode.ToString());
        return true;
    }

    public static bool operator !=(WheelchairReusableStandingRiderCandidate left, WheelchairReusableStandingRiderCandidate right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Both operators route through Equals, so they compare field by field rather than by identity.
    /// </summary>
    public static bool operator ==(WheelchairReusableStandingRiderCandidate left, WheelchairReusableStandingRiderCandidate right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Folds the seven field hashes in declaration order as h = h * -1521134295 + next; a null
        // string hashes to 0.
        return (((((EqualityComparer<OmsiHumanBeingInst>.Default.GetHashCode(this.Human) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.Address)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.IdCode)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.HumanIndex)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.HumanPath)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.PreTargetStation)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.StopIdCode);
    }

    public override bool Equals(object obj)
    {
        // Returns false for null or any other type before the unboxing cast.
        return obj is WheelchairReusableStandingRiderCandidate && Equals((WheelchairReusableStandingRiderCandidate)obj);
    }

    public bool Equals(WheelchairReusableStandingRiderCandidate other)
    {
        // Stops at the first differing field; two null strings count as equal.
        return EqualityComparer<OmsiHumanBeingInst>.Default.Equals(this.Human, other.Human) && EqualityComparer<int>.Default.Equals(this.Address, other.Address) && EqualityComparer<uint>.Default.Equals(this.IdCode, other.IdCode) && EqualityComparer<int>.Default.Equals(this.HumanIndex, other.HumanIndex) && EqualityComparer<string>.Default.Equals(this.HumanPath, other.HumanPath) && EqualityComparer<string>.Default.Equals(this.PreTargetStation, other.PreTargetStation) && EqualityComparer<uint>.Default.Equals(this.StopIdCode, other.StopIdCode);
    }

    /// <summary>
    /// Output order matches the constructor, so a tuple pattern gets the fields in the same
    /// positions.
    /// </summary>
    public void Deconstruct(
        out OmsiHumanBeingInst Human,
        out int Address,
        out uint IdCode,
        out int HumanIndex,
        out string HumanPath,
        out string PreTargetStation,
        out uint StopIdCode)
    {
        Human = this.Human;
        Address = this.Address;
        IdCode = this.IdCode;
        HumanIndex = this.HumanIndex;
        HumanPath = this.HumanPath;
        PreTargetStation = this.PreTargetStation;
        StopIdCode = this.StopIdCode;
    }
}
