namespace OmsiBoardingBalancer;

/// <summary>
/// While the door warning sounds, passengers walking to the bus get a boosted speed; it is given
/// back (the speeds read before the boost) once the warning stops or the passenger no longer
/// qualifies. The controller only plans the writes; the caller makes them.
/// </summary>
internal sealed class WarningPassengerSpeedController
{
    private readonly Dictionary<PassengerSpeedIdentity, (float MaxSpeed, float DesiredSpeed)> originals = new();

    public bool HasActiveOverrides => originals.Count > 0;

    public IEnumerable<PassengerSpeedIdentity> ActiveIdentities => originals.Keys;

    /// <summary>Drops every override without planning a restore.</summary>
    public void ForgetAll() => originals.Clear();

    /// <summary>
    /// The boosted speed is the original times speedFactor, kept between minimumSpeed and
    /// maximumSpeed. A boost is planned again when the game has changed the speed since; a restore
    /// is planned for every overridden passenger that is not boosted any more (missing from the
    /// samples counts as that), and the override is dropped at once.
    /// </summary>
    public IReadOnlyList<PassengerSpeedWrite> Update(
        bool warningSounding,
        IReadOnlyList<PassengerSpeedSample> samples,
        float speedFactor,
        float minimumSpeed,
        float maximumSpeed)
    {
        List<PassengerSpeedWrite> writes = new();
        HashSet<PassengerSpeedIdentity> boosted = new();
        foreach (PassengerSpeedSample sample in samples)
        {
            if (!warningSounding || !sample.IsEligible || !sample.IsActivelyWalking || !sample.Identity.IsValid)
            {
                continue;
            }

            if (!originals.TryGetValue(sample.Identity, out var original))
            {
                original = (sample.MaxSpeed, sample.DesiredSpeed);
                originals[sample.Identity] = original;
            }

            boosted.Add(sample.Identity);
            float maxSpeed = Boost(original.MaxSpeed);
            float desiredSpeed = Boost(original.DesiredSpeed);
            if (sample.MaxSpeed != maxSpeed || sample.DesiredSpeed != desiredSpeed)
            {
                writes.Add(new PassengerSpeedWrite(sample.Identity, maxSpeed, desiredSpeed, false));
            }
        }

        foreach (var pair in originals.Where(pair => !boosted.Contains(pair.Key)).ToArray())
        {
            writes.Add(new PassengerSpeedWrite(pair.Key, pair.Value.MaxSpeed, pair.Value.DesiredSpeed, true));
            originals.Remove(pair.Key);
        }

        return writes;

        float Boost(float speed) => Math.Clamp(speed * speedFactor, minimumSpeed, maximumSpeed);
    }
}
