/*
 * Declares the immutable request records and the property bag the form uses to carry
 * post-telemetry work, and handles closing the main window. The closing handler cancels the first
 * close attempt, runs the asynchronous shutdown, then closes the form again with the handler
 * removed. Two flags shared across calls, shutdownStarted and allowFinalClose, keep repeated close
 * attempts from starting shutdown twice.
 */
using DiscordRPC;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Wave;
using OmsiHook;
using System;
using RalmeTo.Services;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;

namespace RalmeTo
{
    public partial class MainMenuForm : BaseForm
    {
        private sealed partial record DiscordPresenceSnapshot
        {
        }

        private sealed record ExcelRouteRequest(int VehicleGeneration, string VehicleNumber, int Line, int Order, int Trip, int Day);
        private sealed record GpsStopRefreshRequest(
           OmsiRoadVehicleInst? Vehicle,
           uint VehicleIdCode,
           int HookVehicleGeneration,
           int LauncherVehicleGeneration,
           long RouteEpoch,
           string? RouteKey,
           int GpsStopIndex,
           GpsStopRefreshTarget Target);
        private sealed record WheelchairOrphanRecoveryRequest(
            int LauncherVehicleGeneration,
            int HookVehicleGeneration,
            uint VehicleIdCode,
            WheelchairAutoSpawnKey RetryKey);
        private sealed record WheelchairCompositeRecoveryRequest(
            int LauncherVehicleGeneration,
            int HookVehicleGeneration,
            long RecoveryId,
            WheelchairTargetContext Target);

        private sealed class GpsTelemetryActions
        {
            public GpsStopRefreshRequest? StopRefresh { get; set; }
        }

        /// <summary>
        /// Has no message or payload, so callers can tell it apart only by its type.
        /// </summary>
        private sealed class VehicleChangedDuringCaptureException : Exception
        {
            public VehicleChangedDuringCaptureException()
            {
            }
        }

        /// <summary>
        /// Every property is init-only, so an instance cannot change after construction;
        /// RadioChannel is 1 unless a value is given.
        /// </summary>
        private sealed class TelemetryPostActions
        {
            public int VehicleGeneration { get; init; }
            public bool PlayRadio { get; init; }
            public float RadioChannel { get; init; } = 1f;
            public float RadioVolume { get; init; }
            public MapPositionSnapshot? MapPosition { get; init; }
            public DiscordPresenceSnapshot? DiscordPresence { get; init; }
            public ExcelRouteRequest? ExcelRoute { get; init; }
            public TerminalStageRequest? TerminalStage { get; init; }
            public GpsTelemetryActions Gps { get; init; }
            public WheelchairOrphanRecoveryRequest? WheelchairRecovery { get; init; }
            public WheelchairCompositeRecoveryRequest? WheelchairCompositeRecovery { get; init; }
            public WheelchairAutoSpawnKey? WheelchairAutoSpawn { get; init; }
            public WheelchairBoardingAction? Wheelchair { get; init; }
        }

        /// <summary>
        /// Runs as async void, so the event has already returned when the first await yields and
        /// e.Cancel must be set before that point.
        /// </summary>
        private async void MainMenuForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (allowFinalClose)
            {
                return;
            }

            // Every close attempt is cancelled until allowFinalClose is set, including ones made
            // while shutdown is still running.
            e.Cancel = true;
            if (shutdownStarted)
            {
                return;
            }

            // The flag is set before any await, so a second close during shutdown is cancelled and
            // returns at the check above.
            shutdownStarted = true;
            SetDiscordExitLine(false);
            UseWaitCursor = true;

            try
            {
                // A shutdown that finishes at once would reach the Close below inside this
                // handler, where it is dropped; yielding first makes it run after the handler.
                await Task.Yield();
                await ShutdownAsync();
            }
            finally
            {
                // Runs even if ShutdownAsync throws, so the form still closes; with the flag set
                // and the handler removed, the Close below cannot be cancelled again.
                allowFinalClose = true;
                FormClosing -= MainMenuForm_FormClosing;
                Close();
            }
        }
    }
}
