namespace RalmeTo.UI;

// SHELL (issue 12): ModernTheme, ModernButton, StatusPill with the members the designers set.
internal static class ModernTheme
{
}

internal class ModernButton : Button
{
}

internal class StatusPill : Control
{
}
