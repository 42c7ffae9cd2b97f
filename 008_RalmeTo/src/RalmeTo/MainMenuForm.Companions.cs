/*
 * Starts the companion modules through one CompanionManager and shows each module's state on its
 * dashboard pill, where the pill's text and dot colour come from the same status.
 */
using RalmeTo.UI;

namespace RalmeTo;

public partial class MainMenuForm : BaseForm
{
    private readonly CompanionManager companionManager = new();

    private void StartCompanionModules() => companionManager.Start();

    private void UpdateCompanionStatusPills()
    {
        // The second argument is only the name shown on the pill; the third is the id the manager
        // knows the module by.
        SetCompanionPill(lblPerfLabStatus, "PerfLab", "perflab");
        SetCompanionPill(lblPreferenceStatus, "Preference semaforů", "preference");
        SetCompanionPill(lblBalancerStatus, "BoardBalancer", "balancer");
        SetCompanionPill(lblCitelnaPrahaStatus, "Čitelná Praha", "citelnapraha");
        SetCompanionPill(lblReflectionStatus, "Dveřní kamery", "reflectionmanager");
    }

    private void SetCompanionPill(StatusPill pill, string name, string id)
    {
        var status = companionManager.GetStatus(id);
        // Any state other than running or off reads as restart when the last exit code is 0, and
        // otherwise as chyba with that code; both get the warning dot.
        pill.Text = name + ": " + status.State switch
        {
            CompanionModuleState.Running => "běží",
            CompanionModuleState.Off => "vypnuto",
            _ when status.LastExitCode == 0 => "restart",
            _ => ("chyba " + status.LastExitCode).TrimEnd()
        };
        pill.DotColor = status.State switch
        {
            CompanionModuleState.Running => ModernTheme.Cyan,
            CompanionModuleState.Off => ModernTheme.TextMuted,
            _ => ModernTheme.Warning
        };
    }
}
