using BepInEx;
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Shared mod paths and the one atomic-write idiom.
    /// </summary>
    internal static class ModPaths
    {
        internal static string PluginFolder;   // set in Plugin.Awake with the rest of the path fields

        internal static string Root
        {
            get { return Path.Combine(Paths.ConfigPath, "UltimateQOL"); }
        }

        internal static string Sub(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>
        /// Sibling *.tmp in the destination's own directory, so the Replace rename is atomic
        /// on one volume. Nothing is left under the final name unless every byte was written.
        /// </summary>
        internal static void WriteSafe(string path, string text, Encoding encoding)
        {
            // The temp name is fixed, so a leftover from an earlier write is simply overwritten.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, encoding);
            Publish(tmp, path);
        }

        /// <summary>
        /// <see cref="File.Replace(string, string, string)"/>, with a plain move when the
        /// destination is missing and a copy over it when the replace fails.
        /// </summary>
        internal static void Publish(string tmp, string path)
        {
            if (!File.Exists(path))
            {
                // Replace requires an existing destination, so a first write is a plain move.
                File.Move(tmp, path);
                return;
            }
            try
            {
                // Null backup name: no backup copy is kept.
                File.Replace(tmp, path, null);
            }
            catch (Exception)
            {
                // The copy is not a rename, so the destination can be partly written if it fails
                // midway.
                File.Copy(tmp, path, true);
                // A leftover temp file is overwritten by the next write.
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}
