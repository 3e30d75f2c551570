/*
 * Registers the CD Open Ends plug-in and its command classes with AutoCAD. It keeps trying to
 * build the ribbon until it succeeds, and it implements the commands that rescan for open pipe
 * ends or clear their markers. Initialize routes both the application Idle event and ribbon item
 * initialization to TryEnsureRibbon. A successful RibbonCreator.EnsureRibbon call detaches the
 * Idle hook, while a thrown failure re-attaches it so the next idle retries. FINDOPENENDS scans
 * first, then clears and recreates markers inside the same transaction. It does this only when the
 * scan had no errors and the entitlement still checks out, so a partial result never replaces
 * existing markers.
 */
using System;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Plant3DOpenEndMarker.Licensing;
using Plant3DOpenEndMarker.Ribbon;
using Autodesk.Windows;

using Exception = System.Exception;

[assembly: CommandClass(typeof(Plant3DOpenEndMarker.OpenEndCommands))]
[assembly: CommandClass(typeof(Plant3DOpenEndMarker.Commands.MarkerColorCommand))]
[assembly: CommandClass(typeof(Plant3DOpenEndMarker.Commands.OpenEndLicenseCommand))]

namespace Plant3DOpenEndMarker
{
    /// <summary>
    /// Entry point for the CD Open Ends AutoCAD Plant 3D command set.
    /// </summary>
    public sealed class OpenEndCommands : IExtensionApplication
    {
        /// <summary>
        /// True while OnApplicationIdle is attached to Application.Idle, so AddIdleHandler and
        /// RemoveIdleHandler can be called repeatedly without subscribing or unsubscribing twice.
        /// </summary>
        private bool _idleSubscribed;
        /// <summary>
        /// Set only when the ItemInitialized subscription succeeded, so Terminate never detaches a
        /// handler that was not attached.
        /// </summary>
        private bool _itemInitializedSubscribed;
        /// <summary>
        /// Reentrancy guard held for the whole TryEnsureRibbon call, so an Idle or ItemInitialized
        /// event raised while the ribbon is being built returns at once instead of starting a
        /// nested build.
        /// </summary>
        private bool _creatingRibbon;
        /// <summary>
        /// Limits the ribbon failure message to one per run of failures; a successful creation
        /// resets it so a later failure is reported again.
        /// </summary>
        private bool _ribbonErrorReported;

        /// <summary>
        /// Called by AutoCAD when NETLOAD has loaded this DLL.
        /// </summary>
        public void Initialize()
        {
            // Idle is hooked first so a ribbon retry still happens if the ribbon is not ready yet
            // or the ItemInitialized subscription below throws.
            AddIdleHandler();

            Document document = Application.DocumentManager.MdiActiveDocument;

            try
            {
                // Ribbon item initialization is another chance to build the ribbon; if subscribing
                // fails it is only reported, because the Idle retry still covers it.
                ComponentManager.ItemInitialized += OnRibbonItemInitialized;
                _itemInitializedSubscribed = true;
            }
            catch (Exception exception)
            {
                // No drawing may be open at load time, in which case the message is skipped.
                document?.Editor.WriteMessage(
                    "\nCD Open Ends ribbon event subscription was unavailable: "
                    + exception.Message
                    + " Idle initialization will continue.\n");
            }

            document?.Editor.WriteMessage(
                "\nCD Open Ends loaded. Commands: FINDOPENENDS, CLEAROPENENDMARKERS, OPENENDMARKERSETTINGS, CDOPENENDLICENSE.\n");

            // One immediate attempt; if it returns false or throws, the Idle handler stays
            // attached and retries later.
            TryEnsureRibbon();
        }

        /// <summary>
        /// Called by AutoCAD when the plugin is unloaded.
        /// </summary>
        public void Terminate()
        {
            // Each removal method checks its own flag first, so calling both here has no effect
            // for a subscription that never happened.
            RemoveIdleHandler();
            RemoveItemInitializedHandler();
        }

        private void OnApplicationIdle(object sender, EventArgs eventArgs)
        {
            TryEnsureRibbon();
        }

        private void OnRibbonItemInitialized(object sender, RibbonItemEventArgs eventArgs)
        {
            TryEnsureRibbon();
        }

        private void TryEnsureRibbon()
        {
            if (_creatingRibbon)
            {
                return;
            }

            _creatingRibbon = true;

            try
            {
                // A false result is not reported and leaves the Idle handler attached, so the next
                // idle simply tries again.
                bool created = RibbonCreator.EnsureRibbon();

                if (created)
                {
                    // Only idle retries stop here; ItemInitialized stays attached, so later ribbon
                    // item initialization still calls EnsureRibbon.
                    RemoveIdleHandler();
                    _ribbonErrorReported = false;
                }
            }
            catch (Exception exception)
            {
                // Re-attaches Idle in case an earlier success had removed it, so every failure
                // gets a retry.
                AddIdleHandler();

                if (!_ribbonErrorReported)
                {
                    _ribbonErrorReported = true;
                    Document document = Application.DocumentManager.MdiActiveDocument;
                    document?.Editor.WriteMessage(
                        "\nCD Open Ends ribbon could not be created: "
                        + exception.Message
                        + " The plug-in will retry automatically.\n");
                }
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the guard set; otherwise every
                // later attempt would return at the guard check.
                _creatingRibbon = false;
            }
        }

        private void AddIdleHandler()
        {
            if (_idleSubscribed)
            {
                return;
            }

            Application.Idle += OnApplicationIdle;
            _idleSubscribed = true;
        }

        private void RemoveIdleHandler()
        {
            if (!_idleSubscribed)
            {
                return;
            }

            Application.Idle -= OnApplicationIdle;
            _idleSubscribed = false;
        }

        private void RemoveItemInitializedHandler()
        {
            if (!_itemInitializedSubscribed)
            {
                return;
            }

            ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
            _itemInitializedSubscribed = false;
        }

        /// <summary>
        /// Scans model-space pipeline parts for unconnected ports and replaces
        /// the previous open-end markers with new ones.
        /// </summary>
        [CommandMethod(
            "FINDOPENENDS",
            CommandFlags.NoBlockEditor)]
        public void FindOpenEnds()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;

            // Without an active document there is no database to scan, so the command returns
            // without a message.
            if (document == null)
            {
                return;
            }

            Editor editor = document.Editor;
            Database database = document.Database;

            // A false result ends the command before any scan; the signed-entitlement check below
            // is a separate second gate.
            if (!LicenseManager.EnsureFeatureAccess(editor, consumeTrialUse: true))
            {
                return;
            }

            if (!LicenseManager.HasValidSignedEntitlement())
            {
                editor.WriteMessage("\nFINDOPENENDS was not started because the trial or license entitlement could not be verified.\n");
                return;
            }

            editor.WriteMessage("\nScanning physical pipeline ports...");

            // committed tells the catch block whether markers were already changed;
            // entitlementStillValid starts true so a scan with errors is not reported as an
            // entitlement failure.
            bool committed = false;
            bool entitlementStillValid = true;

            try
            {
                ScanSummary summary;
                int clearedPreviousMarkerCount;
                int createdMarkerCount;

                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    // The scan only reads, and the marker changes below share this transaction, so
                    // clearing and creating commit or roll back together.
                    summary = PipingScanner.Scan(database, transaction);

                    // Any recorded scan error means the open-end list may be incomplete, so
                    // existing markers are kept.
                    if (summary.ErrorCount == 0)
                    {
                        // Re-checked after the scan, which can take long on large models,
                        // immediately before the drawing is modified.
                        entitlementStillValid = LicenseManager.HasValidSignedEntitlement();

                        if (entitlementStillValid)
                        {
                            // Clearing runs before creating; if CreateMarkers throws, the
                            // transaction is disposed uncommitted and the cleared markers come
                            // back.
                            clearedPreviousMarkerCount = MarkerManager.ClearMarkers(database, transaction);
                            createdMarkerCount = MarkerManager.CreateMarkers(database, transaction, summary.OpenEnds);

                            transaction.Commit();
                            committed = true;
                        }
                        else
                        {
                            // Both counts are assigned on every branch so they are definitely
                            // assigned when WriteFindSummary uses them.
                            clearedPreviousMarkerCount = 0;
                            createdMarkerCount = 0;
                            transaction.Abort();
                        }
                    }
                    else
                    {
                        clearedPreviousMarkerCount = 0;
                        createdMarkerCount = 0;
                        transaction.Abort();
                    }
                }

                // Returns without printing the summary, because the scan counts are not acted on.
                if (!entitlementStillValid)
                {
                    editor.WriteMessage("\nFINDOPENENDS stopped before marker changes because the trial or license entitlement expired or could not be verified. Existing markers were not changed.\n");
                    return;
                }

                // Reaching here with ErrorCount 0 means the transaction was committed, so a regen
                // is needed only then to show the new markers.
                if (summary.ErrorCount == 0)
                {
                    editor.Regen();
                }

                WriteFindSummary(editor, summary, clearedPreviousMarkerCount, createdMarkerCount);
            }
            catch (Exception exception)
            {
                // For example, if Regen throws after Commit, the message says markers were
                // updated; if the scan itself throws, it says nothing changed.
                editor.WriteMessage(
                    (committed
                        ? "\nFINDOPENENDS updated the markers, but post-processing failed: "
                        : "\nFINDOPENENDS failed. Existing markers were not changed: ")
                    + exception.Message + "\n");
            }
        }

        /// <summary>
        /// Removes all markers previously created by FINDOPENENDS.
        /// </summary>
        [CommandMethod(
            "CLEAROPENENDMARKERS",
            CommandFlags.NoBlockEditor)]
        public void ClearOpenEndMarkers()
        {
            Document document = Application.DocumentManager.MdiActiveDocument;

            if (document == null)
            {
                return;
            }

            Editor editor = document.Editor;
            Database database = document.Database;

            bool committed = false;

            try
            {
                int removedMarkerCount;

                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    // Clearing has no license gate and no scan; it commits whatever ClearMarkers
                    // removed, including zero markers.
                    removedMarkerCount = MarkerManager.ClearMarkers(database, transaction);
                    transaction.Commit();
                    committed = true;
                }

                editor.Regen();

                editor.WriteMessage(
                    "\nCLEAROPENENDMARKERS completed. "
                    + removedMarkerCount
                    + " marker(s) removed.\n");
            }
            catch (Exception exception)
            {
                editor.WriteMessage(
                    (committed
                        ? "\nOpen-end markers were removed, but post-processing failed: "
                        : "\nCLEAROPENENDMARKERS failed: ")
                    + exception.Message + "\n");
            }
        }

        /// <summary>
        /// The open-end count is printed even when markers were not applied. Connector and
        /// duplicate-port lines appear only when nonzero, and the gasket, equipment and
        /// non-pipeline exclusion counts are not printed. Warnings shows the full ErrorCount while
        /// ErrorMessages holds at most eleven lines. For example, 14 errors print "Warnings: 14",
        /// ten messages and the suppression note.
        /// </summary>
        private static void WriteFindSummary(
            Editor editor,
            ScanSummary summary,
            int oldMarkerCount,
            int newMarkerCount)
        {
            editor.WriteMessage("\n");
            editor.WriteMessage("\nFINDOPENENDS completed.");
            editor.WriteMessage("\n  Pipeline parts scanned : " + summary.CandidateParts);
            editor.WriteMessage("\n  Physical ports checked : " + summary.PortsChecked);
            editor.WriteMessage("\n  Open ends found        : " + summary.OpenEnds.Count);

            if (summary.ErrorCount == 0)
            {
                editor.WriteMessage("\n  Markers created        : " + newMarkerCount);
                editor.WriteMessage("\n  Previous markers reset : " + oldMarkerCount);
            }
            else
            {
                editor.WriteMessage("\n  Marker update          : NOT APPLIED");
                editor.WriteMessage("\n  Existing markers were left unchanged because the scan was incomplete.");
            }

            if (summary.ExcludedConnectors > 0)
            {
                editor.WriteMessage("\n  Connectors skipped      : " + summary.ExcludedConnectors);
            }

            if (summary.DuplicatePhysicalPortsSkipped > 0)
            {
                editor.WriteMessage("\n  Duplicate ports merged  : " + summary.DuplicatePhysicalPortsSkipped);
            }

            if (summary.ErrorCount > 0)
            {
                editor.WriteMessage("\n  Warnings               : " + summary.ErrorCount);

                foreach (string errorMessage in summary.ErrorMessages)
                {
                    editor.WriteMessage("\n    - " + errorMessage);
                }
            }

            editor.WriteMessage("\n");
        }
    }
}
