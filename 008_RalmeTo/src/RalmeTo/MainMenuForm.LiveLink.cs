using System.Drawing.Imaging;
using System.Drawing.Text;
using OmsiHook;
using Ralmeto;

namespace RalmeTo;

public partial class MainMenuForm : BaseForm
{
    /// <summary>
    /// The live link to the launcher server; null until btnMultiplayer starts it.
    /// </summary>
    private MessagesFromOmsiSender? MessagesFromOmsiSender;
    private int kmcounter;
    private string casy = string.Empty;
    private readonly Dictionary<int, string> casy1 = new();
    private int stopTimeRecorded;

    /// <summary>
    /// Opens the live link; it runs until the server closes it or the connection fails, after which
    /// the next click opens a new one.
    /// </summary>
    private async void btnMultiplayer_Click(object? sender, EventArgs e)
    {
        if (MessagesFromOmsiSender is not null)
            return;
        var link = new MessagesFromOmsiSender(new WebsocketHandler(ServerDefs.Resolve(ServerDefs.wsUrl)), omsiHandler);
        MessagesFromOmsiSender = link;
        try
        {
            await link.startJob();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Spojení se serverem se nepodařilo: " + ex.Message, "Multiplayer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            MessagesFromOmsiSender = null;
            await link.DisposeAsync();
        }
    }

    private void btnUpdate_Click(object? sender, EventArgs e)
    {
        using var updateForm = new UpdateForm();
        updateForm.ShowDialog(this);
    }

    /// <summary>
    /// Renders a dispatcher message into Texture\dispecink\zprava{number}.png of the bus and sets
    /// the bus variable dispecink_zprava to the number; a new file name makes OMSI load the new
    /// image instead of the one it already holds.
    /// </summary>
    public static void DrawTextOnImage(string message, int number, OmsiHookHandler handler)
    {
        string omsiPath = AppPaths.LoadOmsiPath();
        if (omsiPath.Length == 0)
            return;
        string directory = Path.Combine(omsiPath, "Vehicles", "ADUrbanway-Fam", "Texture", "dispecink");
        Directory.CreateDirectory(directory);
        using (var image = new Bitmap(512, 256))
        using (var graphics = Graphics.FromImage(image))
        using (var font = new Font("Arial", 22, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.Black);
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            graphics.DrawString(message, font, Brushes.Orange, new RectangleF(12, 12, image.Width - 24, image.Height - 24));
            image.Save(Path.Combine(directory, $"zprava{number}.png"), ImageFormat.Png);
        }

        OmsiRoadVehicleInst vehicle = handler.GetPlayerVehicleInstance();
        if (vehicle != null)
            handler.RunExclusive(() => vehicle.SetVariable("dispecink_zprava", number), CancellationToken.None);
    }
}
