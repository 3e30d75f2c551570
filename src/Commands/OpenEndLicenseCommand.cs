/*
 * Registers three license commands: one opens a license window built from the current access
 * decision, one prints that decision's message, and one deactivates the license on this PC. Both
 * status paths pass false for consumeTrialUse, the first one positionally.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Plant3DOpenEndMarker.Licensing;
using Plant3DOpenEndMarker.Settings;
using Plant3DOpenEndMarker.Windows;

namespace Plant3DOpenEndMarker.Commands;

public sealed class OpenEndLicenseCommand
{
    [CommandMethod(PluginConstants.LicenseCommand)]
    public void ShowLicense()
    {
        LicenseAccessDecision decision = LicenseManager.CheckAccess(false);
        LicenseWindow window = new(decision);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
    }

    [CommandMethod(PluginConstants.TrialStatusCommand)]
    public void ShowTrialStatus()
    {
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor? editor = document?.Editor;
        LicenseAccessDecision decision = LicenseManager.CheckAccess(consumeTrialUse: false);
        // The access check has already run; only the message is skipped when no drawing is open.
        if (editor is null)
        {
            return;
        }

        editor.WriteMessage("\nCD Open Ends: " + decision.Message + "\n");
    }

    [CommandMethod(PluginConstants.DeactivateCommand)]
    public void DeactivateLicense()
    {
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        Editor? editor = document?.Editor;
        // Deactivation runs even with no active document, in which case its result is not
        // reported.
        DeactivationResult result = LicenseManager.DeactivateCurrentLicense();
        if (editor is null)
        {
            return;
        }

        // On failure the text from result.Error is appended to the message.
        editor.WriteMessage(result.Success
            ? "\nCD Open Ends license deactivated on this PC.\n"
            : "\nLicense deactivation failed: " + result.Error + "\n");
    }
}
