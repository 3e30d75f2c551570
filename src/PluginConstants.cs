/*
 * Collects the shared names the plugin relies on: the marker layer and block, the embedded marker
 * drawing, the extended-data tags that mark its objects, and the command names users type.
 */
namespace Plant3DOpenEndMarker;

internal static class PluginConstants
{
    internal const string DisplayName = "CD Open Ends";
    internal const string MarkerLayerName = "OPEN END";
    internal const string MarkerBlockName = "P3D_OEM_OPENEND_DWG_V7";
    /// <summary>
    /// Manifest resource names follow namespace, folder and file, so this must track the asset's
    /// location in the project.
    /// </summary>
    internal const string MarkerAssetResourceName = "Plant3DOpenEndMarker.Assets.OPENEND.dwg";
    internal const string MarkerTemporaryFilePrefix = "Plant3DOpenEndMarker-OPENEND-";
    /// <summary>
    /// The registered application name under which marker extended data is stored.
    /// </summary>
    internal const string MarkerRegAppName = "P3D_OPEN_END_MARKER";
    internal const string MarkerDataVersion = "1";
    internal const string MarkerDataKind = "MARKER";
    internal const string LayerResourceKind = "MARKER_LAYER";
    internal const string BlockResourceKind = "MARKER_BLOCK";
    /// <summary>
    /// These strings become the names of the commands registered through CommandMethod.
    /// </summary>
    internal const string FindCommand = "FINDOPENENDS";
    internal const string ClearCommand = "CLEAROPENENDMARKERS";
    internal const string ColorCommand = "OPENENDMARKERSETTINGS";
    internal const string LicenseCommand = "CDOPENENDLICENSE";
    internal const string TrialStatusCommand = "CDOPENENDTRIALSTATUS";
    internal const string DeactivateCommand = "CDOPENENDDEACTIVATE";
}
