/*
 * Defines an AutoCAD command that lets the user pick the open-end marker color in a modal window,
 * saves that choice and recolors the markers already in the active drawing. Control passes through
 * an active-document check and two license gates, then shows the window seeded with the stored
 * color. After the dialog closes, the entitlement is checked again, the color is saved, and all
 * marker updates run in one transaction followed by a display regen. Both color objects are
 * disposed in the finally block on every path.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Plant3DOpenEndMarker.Settings;
using Plant3DOpenEndMarker.Windows;

namespace Plant3DOpenEndMarker.Commands
{
    /// <summary>
    /// Provides a UI for configuring the marker display color.
    /// </summary>
    public sealed class MarkerColorCommand
    {
        internal const string CommandName = PluginConstants.ColorCommand;

        /// <summary>
        /// NoBlockEditor keeps AutoCAD from running this command inside the block editor.
        /// </summary>
        [CommandMethod(CommandName, CommandFlags.NoBlockEditor)]
        public void ShowMarkerColorSettings()
        {
            Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor to write to, so the command ends
            // silently.
            if (document == null)
            {
                return;
            }

            Editor editor = document.Editor;
            // Two gates must both pass; only the signed-entitlement check writes its own message
            // here.
            if (!Plant3DOpenEndMarker.Licensing.LicenseManager.EnsureFeatureAccess(editor, false))
            {
                return;
            }
            if (!Plant3DOpenEndMarker.Licensing.LicenseManager.HasValidSignedEntitlement())
            {
                editor.WriteMessage($"\n{CommandName} was not started because the trial or license entitlement could not be verified.\n");
                return;
            }

            Color? currentColor = null;
            Color? selectedColor = null;
            try
            {
                currentColor = MarkerColorSettings.GetColor();
                MarkerColorWindow window = new(currentColor);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);

                // Closing the window without saving leaves both the stored setting and the drawing
                // untouched.
                if (!window.SettingsSaved)
                {
                    return;
                }

                // The entitlement is checked again after the modal dialog closes, so a failure
                // here saves nothing and changes no marker.
                if (!Plant3DOpenEndMarker.Licensing.LicenseManager.HasValidSignedEntitlement())
                {
                    editor.WriteMessage($"\n{CommandName} was cancelled because the trial or license entitlement could no longer be verified. Existing markers were not changed.\n");
                    return;
                }

                selectedColor = window.SelectedColor;

                // The setting is written before the drawing is touched, so an exception in the
                // update below still leaves the new color saved.
                MarkerColorSettings.SaveColor(selectedColor);

                int updatedMarkerCount;
                // Every marker change shares this transaction; an exception before Commit disposes
                // it uncommitted, which discards the changes.
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    updatedMarkerCount = MarkerManager.UpdateMarkerColors(document.Database, tr, selectedColor);
                    tr.Commit();
                }

                // Regen redraws the view so that recolored markers show at once.
                editor.Regen();
                editor.WriteMessage($"\nOpen-end marker color saved. {updatedMarkerCount} existing marker(s) updated.\n");
            }
            catch (System.Exception ex)
            {
                editor.WriteMessage($"\n{CommandName} failed: {ex.Message}\n");
            }
            finally
            {
                // Either color may still be null if an exception came before it was assigned.
                currentColor?.Dispose();
                selectedColor?.Dispose();
            }
        }
    }
}
