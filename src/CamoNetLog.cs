/*
 * Writes Unity log lines carrying a shared prefix at info, warning and error level, with a variant
 * that appends an exception.
 */
using UnityEngine;

namespace CamoNet
{
    /// <summary>Centralized debug logging. All entries carry the [CamoNet] prefix.</summary>
    internal static class CamoNetLog
    {
        private const string Prefix = "[CamoNet] ";

        internal static void Info(string message)
        {
            Debug.Log(Prefix + message);
        }

        internal static void Warn(string message)
        {
            Debug.LogWarning(Prefix + message);
        }

        internal static void Error(string message)
        {
            Debug.LogError(Prefix + message);
        }

        internal static void Exception(string context, System.Exception exception)
        {
            // Concatenating the exception writes its string form, message and stack trace, on a
            // new line under the context text.
            Debug.LogError(Prefix + context + System.Environment.NewLine + exception);
        }
    }
}
