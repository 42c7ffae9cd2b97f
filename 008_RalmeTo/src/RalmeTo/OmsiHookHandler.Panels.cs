using OmsiHook;
using RalmeTo.Mapy;
using RalmeTo.Services;

namespace RalmeTo;

public partial class OmsiHookHandler
{
    /// <summary>The script texture of the bus that shows the external panels' matrix.</summary>
    internal const int InGamePanelScriptTexture = 1;
    /// <summary>Where a road vehicle keeps the address of the vehicle whose script drives it.</summary>
    private const int VehicleScriptParentOffset = 0x8C0;

    private readonly SemaphoreSlim inGamePanelTextureGate = new(1, 1);
    private InGamePanelTextureBridge? inGamePanelTextureBridge;

    /// <summary>
    /// Puts one encoded panel frame (OmsiMatrixTextureEncoder) on the panel texture of the player
    /// bus and of its rear sections.
    /// </summary>
    internal async Task<OmsiPanelTexturePublishResult> PublishInGamePanelTextureAsync(byte[] texturePixels, CancellationToken cancellationToken)
    {
        await inGamePanelTextureGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await accessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                inGamePanelTextureBridge ??= new InGamePanelTextureBridge(omsi);
                return await inGamePanelTextureBridge.PublishAsync(GetPlayerVehicleParts(), texturePixels, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                accessGate.Release();
            }
        }
        finally
        {
            inGamePanelTextureGate.Release();
        }
    }

    /// <summary>Gives the buses their own panel textures back; skipped while a frame is being published.</summary>
    internal Task ReleaseInGamePanelTextureAsync(CancellationToken cancellationToken) =>
        ReleaseInGamePanelTextureIfOwnedAsync(cancellationToken);

    /// <summary>The player bus first, then the sections whose script runs from it.</summary>
    private List<OmsiRoadVehicleInst> GetPlayerVehicleParts()
    {
        var parts = new List<OmsiRoadVehicleInst>();
        OmsiRoadVehicleInst? player = GetPlayerVehicleInstance();
        if (player is null || !TryGetObjectAddress(player, out int playerAddress))
        {
            return parts;
        }

        parts.Add(player);
        object? memory = OmsiObjectMemoryProperty.GetValue(omsi.Globals);
        if (memory is null || !EnsureRawMemoryReaders(memory))
        {
            return parts;
        }

        foreach (OmsiRoadVehicleInst vehicle in omsi.Globals.RoadVehicles.FList.WrappedArray)
        {
            if (TryGetObjectAddress(vehicle, out int address) && address != playerAddress
                && readInt32!(address + VehicleScriptParentOffset) == playerAddress)
            {
                parts.Add(vehicle);
            }
        }

        return parts;
    }

    /// <summary>
    /// The panels' texture in OMSI: 2048 × 512 with its mip chain, made once and filled with every
    /// frame. The parts it is bound on keep the texture they had before, which they get back when
    /// they stop being parts of the player bus, or all of them on Disable.
    /// </summary>
    private sealed class InGamePanelTextureBridge
    {
        private readonly OmsiHook.OmsiHook omsi;
        private readonly List<Binding> bindings = new();
        private D3DTexture? texture;
        private StockMapMipBatchUploader? uploader;

        internal InGamePanelTextureBridge(OmsiHook.OmsiHook omsi) => this.omsi = omsi;

        internal async Task<OmsiPanelTexturePublishResult> PublishAsync(
            List<OmsiRoadVehicleInst> parts,
            byte[] texturePixels,
            CancellationToken cancellationToken)
        {
            RestoreBindings(binding => !parts.Any(part => part.IDCode == binding.IdCode));
            if (parts.Count == 0)
            {
                return new OmsiPanelTexturePublishResult(0, 0, false, false) { Diagnostic = "žádný autobus hráče" };
            }

            try
            {
                foreach (OmsiRoadVehicleInst part in parts)
                {
                    _ = part.GetScriptTexture(InGamePanelScriptTexture);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // The bus was loaded with a script that has no panel texture yet.
                return new OmsiPanelTexturePublishResult(parts.Count, 0, true, false);
            }

            if (texture is not { IsValid: true } || uploader is null)
            {
                object memory = OmsiObjectMemoryProperty.GetValue(omsi.Globals)
                    ?? throw new InvalidOperationException("Paměť OMSI není k dispozici.");
                uploader = await StockMapMipBatchUploader.CreateAsync(
                        memory,
                        omsi.RemoteMethods,
                        OmsiMatrixTextureEncoder.TextureWidth,
                        OmsiMatrixTextureEncoder.TextureHeight,
                        cancellationToken)
                    .ConfigureAwait(false);
                D3DTexture created = omsi.CreateTextureObject();
                await created.CreateD3DTexture(
                        OmsiMatrixTextureEncoder.TextureWidth,
                        OmsiMatrixTextureEncoder.TextureHeight,
                        OmsiRemoteMethods.D3DFORMAT.D3DFMT_A8R8G8B8,
                        (uint)uploader.TextureLevelCount,
                        true)
                    .ConfigureAwait(false);
                texture = created;
            }

            await uploader.UploadAsync(texture, texturePixels).ConfigureAwait(false);
            var textures = new HashSet<uint>();
            foreach (OmsiRoadVehicleInst part in parts)
            {
                uint current = part.GetScriptTexture(InGamePanelScriptTexture);
                if (!bindings.Any(binding => binding.IdCode == part.IDCode))
                {
                    bindings.Add(new Binding(part, part.IDCode, current));
                }

                if (current != texture.TextureAddress)
                {
                    part.SetScriptTexture(InGamePanelScriptTexture, texture.TextureAddress);
                }

                textures.Add(part.GetScriptTexture(InGamePanelScriptTexture));
            }

            return new OmsiPanelTexturePublishResult(
                parts.Count,
                textures.Count,
                false,
                textures.Count == 1 && textures.Contains(texture.TextureAddress));
        }

        internal void Disable()
        {
            RestoreBindings(_ => true);
            uploader?.Dispose();
            uploader = null;
            if (texture is { IsValid: true })
            {
                _ = texture.ReleaseTexture();
            }

            texture = null;
        }

        /// <summary>A part that is gone from the game needs nothing back.</summary>
        private void RestoreBindings(Func<Binding, bool> which)
        {
            foreach (Binding binding in bindings.Where(which).ToList())
            {
                bindings.Remove(binding);
                if (binding.Vehicle.IDCode == binding.IdCode)
                {
                    binding.Vehicle.SetScriptTexture(InGamePanelScriptTexture, binding.Original);
                }
            }
        }

        private sealed record Binding(OmsiRoadVehicleInst Vehicle, uint IdCode, uint Original);
    }
}
