namespace CitelnaPrahaLCD;

internal static class Program
{
    private const string Usage = """
        Čitelná Praha LCD – panel pro cestující v autobusu hráče v OMSI 2.

        Použití: CitelnaPrahaLCD.exe [volby]
          --wait            čekat, až se OMSI spustí (bez ní konec, když OMSI neběží)
          --quiet           nic nevypisovat
          --control-stdin   řízení přes standardní vstup: řádek "stop" nebo "exit" nebo konec vstupu ukončí
          --tick-ms N       jak často číst OMSI, v ms (750–5000, výchozí 900)
          --help, -h, /?    tato nápověda
        """;

    /// <summary>Without --wait, how long OMSI may take to answer the attach.</summary>
    private static readonly TimeSpan AttachTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The texture capability word of OMSI's native plugin (OmsiTextureMipSupport); no plugin
    /// reachable through OmsiHook reports one, so the panel uses the stock mip chain.
    /// </summary>
    private const uint NativeTextureCapability = 0;

    internal static async Task<int> Main(string[] args)
    {
        AppOptions options;
        try
        {
            options = AppOptions.Parse(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine(Usage);
            // Exit codes: 2 for bad arguments, 1 when OMSI or its memory cannot be reached, 0
            // otherwise.
            return 2;
        }

        if (options.ShowHelp)
        {
            Console.WriteLine(Usage);
            return 0;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the process kill lets the loop below end normally, so the textures are
            // still handed back by DetachAsync.
            e.Cancel = true;
            stop.Cancel();
        };
        if (options.ControlStdin) _ = Task.Run(() => ReadControlCommandsAsync(stop));

        var store = new PanelPayloadStore();
        using var omsi = new OmsiHook.OmsiHook();
        var raw = new RawOmsiAccess();
        await using IPassengerPanelHost host = await ManagedPassengerPanelHost
            .CreateAsync(store, Path.Combine(AppContext.BaseDirectory, "Panel"), stop.Token)
            .ConfigureAwait(false);
        var publisher = new PanelTexturePublisher(omsi, raw, host, NativeTextureCapability);

        Say(options, "Připojuji se k OMSI…");
        Task attach = omsi.AttachToOMSI(true);
        try
        {
            // Without --wait, an attach that takes longer than AttachTimeout ends with exit code
            // 1.
            if (options.Wait) await attach.WaitAsync(stop.Token).ConfigureAwait(false);
            else await attach.WaitAsync(AttachTimeout, stop.Token).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            Console.Error.WriteLine("OMSI neběží (s --wait se čeká na jeho spuštění).");
            return 1;
        }
        catch (OperationCanceledException)
        {
            // A stop that arrives during the attach counts as a normal exit.
            return 0;
        }

        if (!raw.Initialize(omsi))
        {
            Console.Error.WriteLine("Paměť OMSI není přístupná.");
            return 1;
        }

        Task publishing = publisher.RunAsync(stop.Token);
        PlayerVehicleToken lastPlayer = default;
        string lastStatus = string.Empty;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                string status = Tick(omsi, raw, store, ref lastPlayer, host);
                // Diagnostics receive every tick. The console gets a status only when it changes.
                RuntimeDiagnostics.Write(status);
                if (status != lastStatus) Say(options, status);
                lastStatus = status;
                // The cancelled delay throws OperationCanceledException, which ends the loop
                // through the catch below.
                await Task.Delay(options.TickMs, stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }

        // The publishing loop finishes before detach, so no frame is published after the textures
        // are returned.
        await publishing.ConfigureAwait(false);
        BindingDetachResult detached = await publisher.DetachAsync().ConfigureAwait(false);
        Say(options, detached.FullyDetached ? "Textury vráceny, konec." : "Některou texturu se nepodařilo vrátit, konec.");
        return 0;
    }

    /// <summary>
    /// One read of the player bus into the payload. A new player bus asks for a frame, so the
    /// texture reaches it even when the page does not change.
    /// </summary>
    internal static string Tick(OmsiHook.OmsiHook omsi, RawOmsiAccess raw, PanelPayloadStore store, ref PlayerVehicleToken lastPlayer, IPassengerPanelHost host)
    {
        PlayerVehicleToken player = raw.ReadStablePlayerToken();
        // A frame is requested only when the token changes to a usable one. Because lastPlayer
        // also takes unusable tokens, a bus that comes back after a gap counts as new.
        if (player != lastPlayer && player.IsUsable) host.RequestFrame();
        lastPlayer = player;
        // The OmsiHook vehicle is found by matching its object address to the token's address.
        OmsiHook.OmsiRoadVehicleInst? bus = player.IsUsable
            ? omsi.Globals.RoadVehicles.FList.WrappedArray.FirstOrDefault(vehicle => raw.GetObjectAddress(vehicle) == player.Address)
            : null;
        if (bus is null || !raw.TryReadClock(out int hour, out int minute))
        {
            // With no bus or no clock, an unpowered, empty payload is published so the page does
            // not keep stale data.
            store.Publish(false, string.Empty, string.Empty);
            return "Čekám na autobus hráče.";
        }

        DisplayState state = PanelTelemetry.ReadDisplayState(bus, hour, minute);
        bool powered = PanelTelemetry.IsPowered(bus);
        store.Publish(powered, PanelTelemetry.BuildOptionsCfg(state), PanelTelemetry.BuildBridgeJson(state));
        return $"Linka {state.Line} → {state.Destination} | {state.CurrentStop}{(state.AtStop ? " (ve stanici)" : string.Empty)} → "
            + $"{state.NextStop} | {state.Hour}:{state.Minute:D2} | {(powered ? "zapnuto" : "vypnuto")}";
    }

    /// <summary>--control-stdin: the launcher ends the panel with "stop" or "exit", or by closing the input.</summary>
    private static async Task ReadControlCommandsAsync(CancellationTokenSource stop)
    {
        // ReadLineAsync returns null at end of input, which ends the loop the same way a command
        // does.
        while (await Console.In.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            // Case and surrounding spaces are ignored, so " STOP " also ends the panel.
            if (line.Trim().ToLowerInvariant() is "stop" or "exit") break;
        }

        stop.Cancel();
    }

    private static void Say(AppOptions options, string text)
    {
        if (!options.Quiet) Console.WriteLine(text);
    }
}
