namespace RalmeTo.Mapy;

// SHELL (issue 18): the in-bus map's missing pieces.
public class Form1 : Form
{
}

internal sealed class DXTextureManager
{
}

internal sealed class CombinedRouteData
{
}

internal sealed class VehicleIdentityConfirmationGate
{
}
