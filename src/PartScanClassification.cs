/*
 * Lists the categories a pipeline part scan can sort a part into.
 */
namespace Plant3DOpenEndMarker;

internal enum PartScanClassification
{
    Eligible,
    Connector,
    Gasket,
    Equipment,
    EquipmentNozzle,
    NotPipelineAsset
}
