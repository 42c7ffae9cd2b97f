using System.Globalization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo;

public partial class MainMenuForm : BaseForm
{
    private readonly RadioPlayer player = new(1f);
    private readonly SemaphoreSlim announcementSequenceGate = new(1, 1);
    private readonly CancellationTokenSource announcementCancellation = new();
    private readonly AnnouncementStateLatch announcementStateLatch = new();
    private Task announcementTask = Task.CompletedTask;
    private int announcementLatchVehicleGeneration = -1;
    private volatile bool vyhlasovaniInProgress;
    private float announcementVolume = 1f;
    // Nothing in the launcher sets it; while non-zero, SpustVyhlaseni plays nothing.
    private int zmenaorientace;

    /// <summary>
    /// Starts the announcement for the stop state the capture saw and marks that state announced,
    /// so the next ticks do not start it again. The chain runs on without being awaited.
    /// </summary>
    private void StartAnnouncement(
        OmsiRoadVehicleInst vehicle,
        int vehicleGeneration,
        float requestedStopActive,
        bool forceTerminal)
    {
        announcementStateLatch.MarkCurrentStateHandled(requestedStopActive);
        announcementTask = SpustVyhlaseni(vehicle, vehicleGeneration, requestedStopActive, forceTerminal);
    }

    /// <summary>
    /// Plays one piece of an announcement chain through the cheap-speaker effect at
    /// announcementVolume and returns once it has played. A missing or unreadable file is skipped
    /// and gives false; cancelling the announcements stops the piece and throws.
    /// </summary>
    private async Task<bool> PlayAndWaitAsync(string path)
    {
        CancellationToken cancellationToken = announcementCancellation.Token;
        cancellationToken.ThrowIfCancellationRequested();
        if (!File.Exists(path))
        {
            return false;
        }

        WaveFileReader reader;
        try
        {
            reader = new WaveFileReader(path);
        }
        catch (Exception)
        {
            return false;
        }

        using (reader)
        using (var output = new WaveOutEvent())
        {
            var played = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            output.PlaybackStopped += (_, e) => played.TrySetResult(e.Exception is null);
            try
            {
                output.Init(new VolumeSampleProvider(new CheapSpeakerEffect(reader.ToSampleProvider()))
                {
                    Volume = announcementVolume
                });
                output.Play();
            }
            catch (Exception)
            {
                // An encoding the sample chain cannot take.
                return false;
            }

            using (cancellationToken.Register(() => played.TrySetCanceled(cancellationToken)))
            {
                return await played.Task;
            }
        }
    }

    private string LoadOmsiPathFromConfig() => AppPaths.LoadOmsiPath();

    /// <summary>Shows the radio's station while it plays, else what it is doing.</summary>
    private void UpdateRadioStatusPill()
    {
        RadioPlaybackState state = player.GetState();
        lblRadioStatus.Text = "Rádio: " + (state.IsPlaying ? state.Station : state.Status);
        lblRadioStatus.DotColor = state.IsPlaying
            ? UI.ModernTheme.Cyan
            : state.Status == "Vypnuto" ? UI.ModernTheme.TextMuted : UI.ModernTheme.Warning;
    }

    /// <summary>
    /// Looks the trip the bus asked for (nastavlinku = 1) up in its timetable
    /// Tabulky\{line}{order}{day}.xlsx and writes the line and route it gives into the bus's
    /// entry (mpc_linka1, mpc_trasa1) with the break and the positioning-run flag, then marks the
    /// entry set and the request served. A timetable or trip that is not found writes nothing.
    /// </summary>
    private async Task ApplyExcelRouteAsync(ExcelRouteRequest request, CancellationToken cancellationToken)
    {
        var loader = new ExcelDataLoader();
        await Task.Run(() => loader.NactiDataZTabulky(request.Line, request.Order, request.Trip, request.Day), cancellationToken);
        if (loader.LastLoadStatus != ExcelDataLoadStatus.Success)
        {
            return;
        }

        float positioningRun = float.TryParse(loader.prejezd, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            ? value
            : 0f;
        await omsiHandler.RunExclusiveAsync(() =>
        {
            OmsiRoadVehicleInst? vehicle = omsiHandler.GetPlayerVehicleInstance();
            if (vehicle is not null)
            {
                SetVehicleVariableForGeneration(vehicle, "mpc_linka1", loader.TabulkaLinka, request.VehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "mpc_trasa1", loader.TabulkaSmer, request.VehicleGeneration);
                TrySetOptionalVehicleVariableForGeneration(vehicle, "prestavka", loader.Prestavka, request.VehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "prejezd", positioningRun, request.VehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "nastaveno", 1f, request.VehicleGeneration);
                SetVehicleVariableForGeneration(vehicle, "nastavlinku", 0f, request.VehicleGeneration);
            }

            return Task.CompletedTask;
        }, cancellationToken);
    }
}
