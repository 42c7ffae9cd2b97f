/*
 * Runs two restore callbacks and records whether each succeeded, counting an exception as a
 * failure.
 */
namespace CitelnaPrahaLCD;

internal readonly record struct BindingDetachResult(
    bool FrontDetached,
    bool RearDetached)
{
    public bool FullyDetached => FrontDetached && RearDetached;

    public static BindingDetachResult Execute(
        Func<bool> restoreFront,
        Func<bool> restoreRear)
    {
        ArgumentNullException.ThrowIfNull(restoreFront);
        ArgumentNullException.ThrowIfNull(restoreRear);

        // The rear callback runs before the front one. If the rear throws, the front still runs.
        bool rearDetached = InvokeFailClosed(restoreRear);
        bool frontDetached = InvokeFailClosed(restoreFront);
        return new BindingDetachResult(frontDetached, rearDetached);
    }

    /// <summary>
    /// Any exception, of any type, yields false.
    /// </summary>
    private static bool InvokeFailClosed(Func<bool> operation)
    {
        try
        {
            return operation();
        }
        catch
        {
            return false;
        }
    }
}
