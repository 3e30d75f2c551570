/*
 * Decides, for PipingScanner, whether a Plant 3D part should have its ports checked, and supplies
 * a label for reporting. The tests run in a fixed order. A null part is NotPipelineAsset, a
 * Connector is excluded, and Equipment is recognized by runtime type name. Anything that is
 * neither Pipe nor InlineAsset is excluded. For pipes and inline assets, the part size properties
 * are checked for a gasket marker and then an equipment-nozzle marker. Gasket detection matches
 * the whole word "gasket" or "gaskets" in any case, while nozzle detection needs the normalized
 * text to equal one of three fixed words. An exception while reading properties leaves the part
 * Eligible.
 */
using System;
using System.Text;

using Autodesk.AutoCAD.Runtime;

using Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DOpenEndMarker
{
    internal static class PartClassifier
    {
        /// <summary>
        /// Property names tried in order for a gasket marker; the first match stops the search, and
        /// "SKEY" appears only in this list.
        /// </summary>
        private static readonly string[] GasketMetadataNames =
        {
            "PartCategory",
            "ComponentDesignation",
            "ComponentClass",
            "ComponentType",
            "ClassName",
            "Category",
            "SKEY"
        };

        /// <summary>
        /// Property names tried for an equipment or nozzle marker; "Class" appears only in this
        /// list.
        /// </summary>
        private static readonly string[] EquipmentNozzleMetadataNames =
        {
            "PartCategory",
            "ComponentDesignation",
            "ComponentClass",
            "ComponentType",
            "ClassName",
            "Class",
            "Category"
        };

        internal static PartScanClassification ClassifyPipelinePart(Part? part, out string partType)
        {
            // The label starts as the runtime class name and may later be replaced by a trimmed
            // Type or PartCategory value.
            partType = part == null ? "Unknown" : part.GetType().Name;

            if (part == null)
            {
                return PartScanClassification.NotPipelineAsset;
            }

            if (part is Connector)
            {
                return PartScanClassification.Connector;
            }

            // Compared by type name rather than by type test, matching classes named "Equipment"
            // or "EquipmentItem" in any case.
            if (IsEquipmentObjectName(part.GetType().Name))
            {
                return PartScanClassification.Equipment;
            }

            // Only Pipe and InlineAsset continue; every other Part subclass is excluded here.
            if (part is not Pipe && part is not InlineAsset)
            {
                return PartScanClassification.NotPipelineAsset;
            }

            try
            {
                PartSizeProperties properties = part.PartSizeProperties;

                if (properties == null)
                {
                    // With no size properties nothing can mark the part as gasket or nozzle, so it
                    // is scanned.
                    return PartScanClassification.Eligible;
                }

                string? classificationType = properties.Type;
                string? category = GetPropertyValue(properties, "PartCategory");
                string? componentDesignation = GetPropertyValue(properties, "ComponentDesignation");

                // Gasket is tested before nozzle, so a part matching both is counted as a gasket.
                if (IsGasketClassification(classificationType)
                    || HasMatchingMetadata(properties, GasketMetadataNames, IsGasketClassification))
                {
                    return PartScanClassification.Gasket;
                }

                if (IsEquipmentNozzleClassification(classificationType)
                    || HasMatchingMetadata(properties, EquipmentNozzleMetadataNames, IsEquipmentNozzleClassification))
                {
                    return PartScanClassification.EquipmentNozzle;
                }

                // For example, Type "  " and PartCategory "Valve " give the label "Valve"; if both
                // are blank the runtime type name is kept.
                partType = FirstNonBlank(classificationType, category, partType);
            }
            catch
            {
            }

            // Also reached when reading properties throws, in which case the label stays the
            // runtime type name.
            return PartScanClassification.Eligible;
        }

        /// <summary>
        /// Used for database objects that are not Part at all, matching the two equipment names and
        /// the two nozzle names.
        /// </summary>
        internal static bool IsEquipmentOrNozzleObject(object? databaseObject)
        {
            if (databaseObject == null)
            {
                return false;
            }

            string typeName = databaseObject.GetType().Name;

            return IsEquipmentObjectName(typeName) || IsNozzleObjectName(typeName);
        }

        /// <summary>
        /// Finds the first property whose name matches case-insensitively and returns its value as
        /// text. It returns null when the name list is missing, the name is absent or the value is
        /// null.
        /// </summary>
        private static string? GetPropertyValue(PartSizeProperties properties, string requestedName)
        {
            var propertyNames = properties.PropNames;

            if (propertyNames == null)
            {
                return null;
            }

            foreach (string propertyName in propertyNames)
            {
                if (string.Equals(propertyName, requestedName, StringComparison.OrdinalIgnoreCase))
                {
                    object? value = properties.PropValue(propertyName);
                    return value == null ? null : Convert.ToString(value);
                }
            }

            return null;
        }

        /// <summary>
        /// The predicate receives null for a missing property; both predicates passed in return
        /// false for null or blank text.
        /// </summary>
        private static bool HasMatchingMetadata(
            PartSizeProperties properties,
            string[] propertyNames,
            Func<string, bool> predicate)
        {
            if (properties == null || propertyNames == null || predicate == null)
            {
                return false;
            }

            foreach (string requestedName in propertyNames)
            {
                if (predicate(GetPropertyValue(properties, requestedName)))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsGasketClassification(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // ContainsWord matches whole tokens, so the plural needs its own check; "Spiral-Wound
            // Gasket" matches, but "GasketSet" does not, because its token is "gasketset".
            return ContainsWord(value, "gasket") || ContainsWord(value, "gaskets");
        }

        private static bool IsEquipmentNozzleClassification(string? value)
        {
            string normalized = NormalizeClassification(value);

            // Normalization drops non-alphanumerics and lowercases, so "Equipment Nozzle" and
            // "equipment_nozzle" match, while "Nozzle" alone does not.
            return normalized == "equipment"
                || normalized == "equipmentnozzle"
                || normalized == "nozzlesubpart";
        }

        private static bool IsEquipmentObjectName(string typeName)
        {
            return string.Equals(typeName, "Equipment", StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeName, "EquipmentItem", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNozzleObjectName(string typeName)
        {
            return string.Equals(typeName, "NozzleSubPart", StringComparison.OrdinalIgnoreCase)
                || string.Equals(typeName, "Nozzle", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeClassification(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);

            foreach (char character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    builder.Append(char.ToLowerInvariant(character));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Splits value into runs of letters and digits and returns true if any run equals the
        /// word, ignoring case. For example, "Flange, Gasket-RF" gives the runs Flange, Gasket and
        /// RF, so "gasket" matches. Trailing separators produce an empty run, which never matches a
        /// non-blank word.
        /// </summary>
        private static bool ContainsWord(string value, string expectedWord)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expectedWord))
            {
                return false;
            }

            int index = 0;

            while (index < value.Length)
            {
                while (index < value.Length && !char.IsLetterOrDigit(value[index]))
                {
                    index++;
                }

                int start = index;

                while (index < value.Length && char.IsLetterOrDigit(value[index]))
                {
                    index++;
                }

                if (index - start == expectedWord.Length
                    && string.Compare(value, start, expectedWord, 0, expectedWord.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static string FirstNonBlank(params string?[] values)
        {
            foreach (string? value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            // Used only when every candidate is null or whitespace.
            return "Unknown";
        }
    }
}
