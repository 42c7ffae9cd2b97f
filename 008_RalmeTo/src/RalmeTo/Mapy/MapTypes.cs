using System.Drawing;
using OmsiHook;

namespace RalmeTo.Mapy;

/// <summary>
/// The LCD window whose picture the map form puts on the bus's second script texture. It is kept
/// off screen like the map itself; its snapshot is what the window shows, at its size.
/// </summary>
public class Form1 : Form
{
    public Form1()
    {
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.Black;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-32000, -32000);
        Size = new Size(772, 600);
        // The map form marshals the snapshot onto this window's thread, which needs its handle.
        CreateHandle();
    }

    /// <summary>Runs on this window's thread.</summary>
    public Task<Bitmap> CaptureLcdSnapshot()
    {
        var snapshot = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        DrawToBitmap(snapshot, new Rectangle(Point.Empty, ClientSize));
        return Task.FromResult(snapshot);
    }
}

/// <summary>
/// One script texture of the player bus filled from BGRA frames: the texture is made in OMSI's
/// device, each frame goes up as its only level, and the bus gets the texture on its slot once
/// the first frame is up (its own texture goes back on Release). A frame that comes while the
/// last upload is still in flight, or before a device has been seen ready twice, is skipped; a
/// device that is lost takes the texture with it, so IsReady turns false and the caller makes a
/// new one.
/// </summary>
internal sealed class DXTextureManager
{
    private readonly object sync = new();
    private readonly D3DOperationFence fence = new();
    private readonly D3DContextConfirmationGate contextConfirmation = new();
    private readonly NavigationTexturePublicationGate publication = new();
    private OmsiHook.OmsiHook? omsi;
    private PlayerVehicleResolver? vehicles;
    private int deviceGeneration;
    private bool deviceAvailable = true;
    private D3DTexture? texture;
    private int textureGeneration = -1;
    private int width;
    private int height;
    private int slot;
    private OmsiRoadVehicleInst? boundVehicle;
    private uint boundIdCode;
    private uint originalTexture;

    public bool IsReady
    {
        get
        {
            lock (sync) return texture is { IsValid: true } && textureGeneration == deviceGeneration;
        }
    }

    /// <summary>Called once OMSI is attached, which has a device by then.</summary>
    public void Init(OmsiHook.OmsiHook omsi)
    {
        this.omsi = omsi;
        vehicles = new PlayerVehicleResolver(omsi);
        omsi.OnOmsiGotD3DContext += OnGotD3DContext;
        omsi.OnOmsiLostD3DContext += OnLostD3DContext;
    }

    /// <summary>Starts making the texture; a texture of an older device is let go first.</summary>
    public void CreateTexture(int width, int height, int scriptTextureIndex)
    {
        lock (sync)
        {
            if (omsi is null || !fence.TryPass()) return;
            int generation = deviceGeneration;
            D3DTexture? old = texture;
            texture = null;
            this.width = width;
            this.height = height;
            slot = scriptTextureIndex;
            fence.Remember(CreateAsync(old, generation), generation);
        }
    }

    public void UpdateTexture(byte[] pixels)
    {
        if (!Monitor.TryEnter(sync)) return;
        try
        {
            int generation = deviceGeneration;
            if (texture is not { IsValid: true } || textureGeneration != generation
                || pixels.Length != width * height * 4
                || !contextConfirmation.Observe(generation, deviceAvailable)
                || !fence.TryPass())
            {
                return;
            }

            fence.Remember(UploadAsync(texture, pixels, generation), generation);
        }
        finally
        {
            Monitor.Exit(sync);
        }
    }

    /// <summary>Gives the bus its own texture back and lets the texture go.</summary>
    public async Task ReleaseAsync()
    {
        await fence.DrainAsync().ConfigureAwait(false);
        D3DTexture? old;
        lock (sync)
        {
            if (omsi is null) return;
            omsi.OnOmsiGotD3DContext -= OnGotD3DContext;
            omsi.OnOmsiLostD3DContext -= OnLostD3DContext;
            Unbind();
            vehicles!.Dispose();
            publication.Invalidate();
            old = texture;
            texture = null;
            omsi = null;
        }

        if (old is { IsValid: true }) await old.ReleaseTexture().ConfigureAwait(false);
    }

    private async Task CreateAsync(D3DTexture? old, int generation)
    {
        if (old is { IsValid: true }) await old.ReleaseTexture().ConfigureAwait(false);
        D3DTexture created = omsi!.CreateTextureObject();
        await created.CreateD3DTexture((uint)width, (uint)height, OmsiRemoteMethods.D3DFORMAT.D3DFMT_A8R8G8B8, 1, true)
            .ConfigureAwait(false);
        lock (sync)
        {
            texture = created;
            textureGeneration = generation;
            publication.Prepare(generation);
        }
    }

    private async Task UploadAsync(D3DTexture target, byte[] pixels, int generation)
    {
        await target.UpdateTexture(new Memory<byte>(pixels), level: 0).ConfigureAwait(false);
        lock (sync)
        {
            if (publication.ConfirmUpload(generation) && publication.CanPublish(deviceGeneration)) Bind(target);
        }
    }

    /// <summary>The bus that is the player's now gets the texture; one that no longer is gets its own back.</summary>
    private void Bind(D3DTexture target)
    {
        if (!vehicles!.TryGetCurrent(out OmsiRoadVehicleInst vehicle, out uint idCode)) return;
        if (boundVehicle is not null && (boundIdCode != idCode || !vehicles.IsCurrent(boundVehicle, boundIdCode))) Unbind();
        try
        {
            if (boundVehicle is null)
            {
                originalTexture = vehicle.GetScriptTexture(slot);
                boundVehicle = vehicle;
                boundIdCode = idCode;
            }

            if (vehicle.GetScriptTexture(slot) != target.TextureAddress) vehicle.SetScriptTexture(slot, target.TextureAddress);
        }
        catch (ArgumentOutOfRangeException)
        {
            // The bus's script has no texture on this slot.
            boundVehicle = null;
        }
    }

    private void Unbind()
    {
        if (boundVehicle is not null && vehicles!.IsCurrent(boundVehicle, boundIdCode))
        {
            boundVehicle.SetScriptTexture(slot, originalTexture);
        }

        boundVehicle = null;
    }

    private void OnGotD3DContext(object? sender, EventArgs e) => OnDeviceChanged(true);

    private void OnLostD3DContext(object? sender, EventArgs e) => OnDeviceChanged(false);

    private void OnDeviceChanged(bool available)
    {
        lock (sync)
        {
            deviceGeneration++;
            deviceAvailable = available;
            publication.Invalidate();
        }
    }
}

/// <summary>The route the map page draws: the line's own shape and segments added by hand.</summary>
internal sealed class CombinedRouteData
{
    /// <summary>[lat, lon] points; the names are the ones the page's script reads.</summary>
    public List<double[]> auto { get; set; } = new();

    public List<List<double[]>> manual { get; set; } = new();
}

/// <summary>
/// Requires the same player vehicle (index, address and ID code) to be read twice in a row before
/// it is trusted.
/// </summary>
internal sealed class VehicleIdentityConfirmationGate
{
    private readonly object sync = new();
    private (int PlayerIndex, int Address, uint IdCode)? candidate;
    private (int PlayerIndex, int Address, uint IdCode)? confirmed;

    /// <summary>Records one reading; true once it matched the reading before or is already confirmed.</summary>
    internal bool Observe(int playerIndex, int address, uint idCode)
    {
        var identity = (playerIndex, address, idCode);
        lock (sync)
        {
            if (confirmed == identity) return true;
            if (candidate != identity)
            {
                candidate = identity;
                return false;
            }

            confirmed = identity;
            return true;
        }
    }

    internal bool IsConfirmed(int playerIndex, int address, uint idCode)
    {
        lock (sync) return confirmed == (playerIndex, address, idCode);
    }

    internal void Reset()
    {
        lock (sync)
        {
            candidate = null;
            confirmed = null;
        }
    }
}
