/*
 * Holds the state the launcher uses to track which simulator vehicle variables it has taken over,
 * and writes the saved values back. RestoreOwnedVehicleCommands gets the player vehicle from the
 * hook handler and compares each stored guard generation with the current player-vehicle
 * generation. For each match it writes the saved originals through TrySetActiveVehicleVariable,
 * passing the vehicle's ID code and the hook's active-vehicle generation with every write. Static
 * helpers style sidebar controls, a nested sample provider filters and soft-clips audio, and
 * records carry wheelchair adoption scope and map-position snapshots.
 */
using System;
using DiscordRPC;
using NAudio.Dsp;
using NAudio.Wave;
using OmsiHook;

namespace RalmeTo;

public partial class MainMenuForm : BaseForm
{
    /// <summary>
    /// Supplies the player vehicle, the hook's active-vehicle generation and the generation-checked
    /// variable writes used by the restore.
    /// </summary>
    private readonly OmsiHookHandler omsiHandler;
    /// <summary>
    /// Current player-vehicle generation; the restore reads it with Volatile.Read each time it
    /// compares a guard generation against it.
    /// </summary>
    private int playerVehicleGeneration;
    /// <summary>
    /// Stop-number correction written back when the legacy guard generation still equals the
    /// player-vehicle generation.
    /// </summary>
    private float legacyTerminalStopOriginalCorrection;
    /// <summary>
    /// If both the legacy and GPS blocks run, this value is written last, so it is the stop
    /// correction that remains.
    /// </summary>
    private float gpsOriginalStopCorrection;
    private float gpsOriginalMode3;
    /// <summary>
    /// Gates the gps_mode3 write-back, so that variable is restored only when this is true.
    /// </summary>
    private bool gpsMode3Available;
    /// <summary>
    /// Must be true, together with a matching generation, before any GPS-owned variable or the
    /// terminal hand-off is restored.
    /// </summary>
    private bool gpsOwnershipCaptured;
    /// <summary>
    /// Generation stamp for the legacy stop-correction capture; a mismatch skips that write-back.
    /// </summary>
    private int legacyTerminalStopGuardGeneration;
    private int gpsOwnershipGeneration;

    /// <summary>
    /// Applies a compact dashboard style to a primary navigation button.
    /// </summary>
    private static void ConfigureButton(RalmeTo.UI.ModernButton button, string text)
    {
        button.BorderColor = RalmeTo.UI.ModernTheme.Border;
        button.CornerRadius = 4;
        button.Dock = System.Windows.Forms.DockStyle.Fill;
        button.DrawBorder = true;
        button.FillColor = RalmeTo.UI.ModernTheme.SurfaceRaised;
        button.Font = RalmeTo.UI.ModernTheme.Font(9.5F, System.Drawing.FontStyle.Bold);
        button.ForeColor = RalmeTo.UI.ModernTheme.Text;
        button.HoverColor = RalmeTo.UI.ModernTheme.SurfaceHover;
        button.PressedColor = RalmeTo.UI.ModernTheme.Accent;
        button.Text = text;
        button.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Applies the shared sidebar section style.
    /// </summary>
    private static void ConfigureSectionLabel(System.Windows.Forms.Label label, string text)
    {
        label.Dock = System.Windows.Forms.DockStyle.Fill;
        label.Font = RalmeTo.UI.ModernTheme.Font(10F, System.Drawing.FontStyle.Bold);
        label.ForeColor = RalmeTo.UI.ModernTheme.Text;
        label.Margin = new System.Windows.Forms.Padding(0);
        label.TabIndex = 0;
        label.Text = text;
        label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
    }

    /// <summary>
    /// Applies the shared sidebar status-pill style.
    /// </summary>
    private static void ConfigureStatus(
        RalmeTo.UI.StatusPill label,
        string text,
        System.Drawing.Color color,
        int tabIndex
    )
    {
        // The colour goes only to the status dot; the pill's text always uses the muted theme
        // colour.
        label.Dock = System.Windows.Forms.DockStyle.Fill;
        label.DotColor = color;
        label.ForeColor = RalmeTo.UI.ModernTheme.TextMuted;
        label.Margin = new System.Windows.Forms.Padding(4);
        label.TabIndex = tabIndex;
        label.Text = text;
    }

    /// <summary>
    ///     Determines whether the cabin isolation of a wheelchair target allows the command.
    /// </summary>
    /// <param name="context">The single dispatched wheelchair target context.</param>
    /// <returns>
    ///     <see langword="true" /> when no cabin isolation snapshot exists or the snapshot has been restored.
    /// </returns>
    internal static bool HasWheelchairTarget(in RalmeTo.Services.WheelchairTargetContext context)
    {
        // A null snapshot yields true; a non-null snapshot allows the command only once IsRestored
        // is set.
        RalmeTo.Services.WheelchairCabinIsolationSnapshot cabinWindowCloseIsolation =
            context.CabinIsolation;
        return cabinWindowCloseIsolation is null || cabinWindowCloseIsolation.IsRestored;
    }

    /// <summary>Enables or disables the whole form.</summary>
    [System.Diagnostics.DebuggerHidden]
    private void SetControlsEnabled(bool value) => base.Enabled = value;
    /// <summary>
    /// Restores only the compatibility command variables this launcher owns.
    /// Every write is conditional on the hook's active-vehicle generation
    /// plus this launcher's player-vehicle generation.
    /// </summary>
    private void RestoreOwnedVehicleCommands()
    {
        var playerVehicle = omsiHandler.GetPlayerVehicleInstance();
        // Without a player vehicle nothing is written, not even the kartavis reset at the end.
        if (playerVehicle is null)
            return;

        uint vehicleIdCode;
        try
        {
            // Any exception while reading the ID code ends the restore with no writes at all.
            vehicleIdCode = playerVehicle.IDCode;
        }
        catch
        {
            return;
        }

        if (
            legacyTerminalStopGuardGeneration
            == System.Threading.Volatile.Read(ref playerVehicleGeneration)
        )
        {
            omsiHandler.TrySetActiveVehicleVariable(
                playerVehicle,
                vehicleIdCode,
                omsiHandler.ActiveVehicleGeneration,
                "IBIS_korekta_numeru_przystanku",
                legacyTerminalStopOriginalCorrection
            );
        }

        if (
            gpsOwnershipCaptured
            && gpsOwnershipGeneration
                == System.Threading.Volatile.Read(ref playerVehicleGeneration)
        )
        {
            // Runs after the legacy block, so it overwrites any legacy stop-correction value
            // written just before.
            omsiHandler.TrySetActiveVehicleVariable(
                playerVehicle,
                vehicleIdCode,
                omsiHandler.ActiveVehicleGeneration,
                "IBIS_korekta_numeru_przystanku",
                gpsOriginalStopCorrection
            );
            if (gpsMode3Available)
                omsiHandler.TrySetActiveVehicleVariable(
                    playerVehicle,
                    vehicleIdCode,
                    omsiHandler.ActiveVehicleGeneration,
                    "gps_mode3",
                    gpsOriginalMode3
                );
            // Cleared unconditionally whenever the GPS block runs, whatever gps_mode3 availability
            // is.
            omsiHandler.TrySetActiveVehicleVariable(
                playerVehicle,
                vehicleIdCode,
                omsiHandler.ActiveVehicleGeneration,
                "gpsodhlaseno",
                0f
            );

            // The terminal hand-off below runs only while Valnerel_terminal_state reads 4 after
            // truncation to int.
            if (
                (int)
                    GetOptionalVehicleVariable(
                        playerVehicle,
                        "Valnerel_terminal_state",
                        0f
                    )
                == 4
            )
            {
                // Any value above 0.5 counts as an active hold, so 0.6 counts but 0.5 does not.
                bool deviationHold =
                    GetOptionalVehicleVariable(
                        playerVehicle,
                        "Valnerel_terminal_deviation_hold",
                        0f
                    )
                        > 0.5f;
                // Called before the check below, so a hand-off snapshot save is attempted whenever
                // the state is 4, even when no hold is active.
                bool mapSaved = TrySaveGpsHandoffSnapshot(playerVehicle);
                // The terminal variables are cleared when there is no hold, or when there is a
                // hold and the save succeeded. A hold with a failed save leaves all four
                // untouched.
                if (!deviationHold || mapSaved)
                {
                    omsiHandler.TrySetActiveVehicleVariable(
                        playerVehicle,
                        vehicleIdCode,
                        omsiHandler.ActiveVehicleGeneration,
                        "Valnerel_terminal_deviation_hold",
                        0f
                    );
                    omsiHandler.TrySetActiveVehicleVariable(
                        playerVehicle,
                        vehicleIdCode,
                        omsiHandler.ActiveVehicleGeneration,
                        "Valnerel_terminal_stop_hold",
                        0f
                    );
                    omsiHandler.TrySetActiveVehicleVariable(
                        playerVehicle,
                        vehicleIdCode,
                        omsiHandler.ActiveVehicleGeneration,
                        "Valnerel_terminal_source_valid",
                        0f
                    );
                    // The state is reset to 0 only after the hold and source-valid flags are
                    // cleared.
                    omsiHandler.TrySetActiveVehicleVariable(
                        playerVehicle,
                        vehicleIdCode,
                        omsiHandler.ActiveVehicleGeneration,
                        "Valnerel_terminal_state",
                        0f
                    );
                }
            }
        }

        // Reset for any vehicle whose ID code was read, regardless of whether either generation
        // check matched.
        omsiHandler.TrySetActiveVehicleVariable(
            playerVehicle,
            vehicleIdCode,
            omsiHandler.ActiveVehicleGeneration,
            "kartavis",
            0f
        );
    }

    /// <summary>
    /// Pairs the launcher and hook vehicle generations with the vehicle ID code, schedule key and
    /// route identity they apply to.
    /// </summary>
    private sealed record WheelchairAdoptionScope(
        int LauncherVehicleGeneration,
        int HookVehicleGeneration,
        uint VehicleIdCode,
        Services.OmsiScheduleKey ScheduleKey,
        Services.GpsHofRouteIdentity RouteIdentity
    );

    /// <summary>
    /// Wraps another sample provider and reshapes its audio in place. Each sample passes a 20 Hz
    /// high-pass, then a 12 kHz low-pass, both with Q 1, then soft saturation. The filters keep
    /// state between Read calls.
    /// </summary>
    public class CheapSpeakerEffect : ISampleProvider
    {
        private readonly BiQuadFilter highPass;
        private readonly BiQuadFilter lowPass;
        private readonly ISampleProvider source;

        public CheapSpeakerEffect(ISampleProvider source)
        {
            this.source = source;
            // Filter coefficients are fixed here from the source's sample rate; WaveFormat is
            // passed through unchanged.
            lowPass = BiQuadFilter.LowPassFilter(source.WaveFormat.SampleRate, 12000f, 1f);
            highPass = BiQuadFilter.HighPassFilter(source.WaveFormat.SampleRate, 20f, 1f);
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            // Only the count the source returns is processed; the rest of the buffer is left as it
            // is.
            var samples = source.Read(buffer, offset, count);
            for (var n = 0; n < samples; n++)
            {
                var index = offset + n;
                var sample = buffer[index];
                sample = highPass.Transform(sample);
                sample = lowPass.Transform(sample);
                // Computes x/(1+|x|), so 1.0 becomes 0.5 and -3 becomes -0.75, keeping every
                // output magnitude below 1.
                sample /= 1f + Math.Abs(sample); // soft saturation
                buffer[index] = sample;
            }

            return samples;
        }
    }

    /// <summary>
    /// Tile indices with decimal local coordinates and rotation, alongside the text fields captured
    /// with the position.
    /// </summary>
    private sealed record MapPositionSnapshot(
        int TileX,
        int TileY,
        decimal LocalX,
        decimal LocalY,
        float Rotation,
        string User,
        string LineAndTrip,
        string Stops,
        string PreviousStop,
        string NextStop,
        string VehicleType,
        string Operator,
        string Duty,
        string LowFloor,
        string CardPayment,
        string AirConditioning,
        string Eco,
        string Usb,
        string Delay,
        string StopTimes
    );

    /// <summary>
    /// Rich Presence content reduced to user-readable fields.
    /// </summary>
    private sealed partial record DiscordPresenceSnapshot(
        string Line,
        string Order,
        string Stop,
        string Delay,
        string Vehicle,
        string Signature
    );
}
