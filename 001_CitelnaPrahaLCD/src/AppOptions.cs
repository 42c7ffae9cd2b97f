/*
 * Turns command-line arguments into an immutable options record. Flags are matched
 * case-insensitively, and any unrecognised argument throws an ArgumentException.
 */
namespace CitelnaPrahaLCD;

internal sealed record AppOptions(
    bool Wait,
    bool Quiet,
    bool ControlStdin,
    int TickMs,
    bool ShowHelp)
{
    public static AppOptions Parse(string[] args)
    {
        bool wait = false;
        bool quiet = false;
        bool controlStdin = false;
        // This 900 ms default applies only when --tick-ms is not given.
        int tickMs = 900;
        bool showHelp = false;

        for (int index = 0; index < args.Length; index++)
        {
            string arg = args[index].ToLowerInvariant();
            switch (arg)
            {
                case "--wait":
                    wait = true;
                    break;
                case "--quiet":
                    quiet = true;
                    break;
                case "--control-stdin":
                    controlStdin = true;
                    break;
                case "--tick-ms":
                    // The pre-increment takes the next argument as the value and skips it in the
                    // loop. A missing value, or one that is not an integer, throws.
                    if (++index >= args.Length || !int.TryParse(args[index], out tickMs))
                    {
                        throw new ArgumentException("--tick-ms vyžaduje celé číslo.");
                    }

                    // Out-of-range ticks are clamped rather than rejected, so 100 becomes 750 and
                    // 9000 becomes 5000.
                    tickMs = Math.Clamp(tickMs, 750, 5000);
                    break;
                case "--help":
                case "-h":
                case "/?":
                    showHelp = true;
                    break;
                default:
                    // The message quotes the argument as typed, not its lowercased copy.
                    throw new ArgumentException("Neznámý parametr: " + args[index]);
            }
        }

        return new AppOptions(wait, quiet, controlStdin, tickMs, showHelp);
    }
}
