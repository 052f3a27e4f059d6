/*
 * Defines whether a selection adds or removes, coded as zero and one.
 */
using UnityEngine;

namespace CamoNet
{
    internal enum CamoNetSelectionPurpose
    {
        Add = 0,
        Remove = 1
    }
}
