/*
 * Builds a sorted list of the textures loaded in GameDatabase that sit under
 * CamoNetInfo.TextureRoot, and resolves texture names against it. Refresh scans the database once,
 * skips normal maps, and normalizes each path before checking the prefix. If the database is not
 * ready, Refresh returns without setting the scanned flag, so a later call tries again. Find and
 * GetTexture read the list that Refresh fills, and GetTexture falls back to the database for names
 * that are not in it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CamoNet
{
    internal static class CamoNetTextureLibrary
    {
        /// <summary>
        /// Filled only by Refresh and returned as-is by Entries, so callers see the live list.
        /// </summary>
        private static readonly List<CamoNetTextureEntry> Library = new List<CamoNetTextureEntry>();
        private static bool scanned;
        /// <summary>
        /// The trailing slash stops a sibling folder whose name only begins with the root's name
        /// from matching.
        /// </summary>
        private static readonly string Prefix = CamoNetInfo.TextureRoot + "/";
        internal static IList<CamoNetTextureEntry> Entries
        {
            get
            {
                return Library;
            }
        }
        internal static bool Scanned
        {
            get
            {
                return scanned;
            }
        }
        internal static void Refresh()
        {
            if (scanned)
            {
                return;
            }
            if (GameDatabase.Instance == null || GameDatabase.Instance.databaseTexture == null)
            {
                CamoNetLog.Warn("GameDatabase is not ready; texture list is empty.");
                return;
            }
            // This is set before the loop runs, so an empty result still counts as a finished scan
            // and is never redone.
            scanned = true;
            Library.Clear();
            // Compares case-insensitively, so when two database entries differ only in case or
            // slash style, the first one is kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = GameDatabase.Instance.databaseTexture.Count;
            for (int i = 0; i < count; i++)
            {
                GameDatabase.TextureInfo info = GameDatabase.Instance.databaseTexture[i];
                if (info == null || info.texture == null || info.isNormalMap || info.name == null)
                {
                    continue;
                }
                // With a root of "Nets", the name "GameData\Nets\leaf" becomes
                // "GameData/Nets/leaf", then "Nets/leaf", and gets the display name "leaf".
                string relativePath = info.name.Replace('\\', '/').TrimStart('/');
                if (relativePath.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase))
                {
                    relativePath = relativePath.Substring("GameData/".Length);
                }
                if (!relativePath.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!seen.Add(relativePath))
                {
                    continue;
                }
                string displayName = relativePath.Substring(Prefix.Length);
                Library.Add(new CamoNetTextureEntry
                {
                    Name = relativePath,
                    DisplayName = displayName,
                    Texture = info.texture
                });
            }
            // Ordered by display name, ignoring case, so the list appears in alphabetical order
            // regardless of load order.
            Library.Sort(delegate (CamoNetTextureEntry a, CamoNetTextureEntry b)
            {
                return string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            });
            CamoNetLog.Info("texture scan: " + Library.Count + " usable texture(s) under " + Prefix + ".");
        }
        /// <summary>
        /// Does a linear, case-insensitive match on the full relative path (Name), not on
        /// DisplayName, and returns null for a null or empty name or when nothing matches.
        /// </summary>
        internal static CamoNetTextureEntry Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            for (int i = 0; i < Library.Count; i++)
            {
                if (string.Equals(Library[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return Library[i];
                }
            }
            return null;
        }
        internal static Texture2D GetTexture(string name)
        {
            CamoNetTextureEntry entry = Find(name);
            if (entry != null)
            {
                return entry.Texture;
            }
            // Names outside the texture root still resolve here, through the database lookup.
            if (!string.IsNullOrEmpty(name) && GameDatabase.Instance != null)
            {
                return GameDatabase.Instance.GetTexture(name, false);
            }
            return null;
        }
    }
}
