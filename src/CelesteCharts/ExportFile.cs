/*
 * Saves an exported image by writing it under a temporary ".part" name beside the destination,
 * then renaming it over the destination once writing has finished. Any failure is reported through
 * the out parameter rather than thrown.
 */
using System;
using System.IO;

namespace Celeste.Mod.CelesteCharts
{
    internal static class ExportFile
    {
        /// <summary>
        /// Writes through a temporary name and moves into place, so a program
        /// reading the folder never sees a file that is half written, nor a
        /// file from which a failed render has deleted its predecessor.
        /// </summary>
        public static bool TryWrite(string path, Action<Stream> write, out Exception error)
        {
            // Stays null until the destination is resolved, so a failure in GetFullPath or
            // CreateDirectory leaves nothing to delete.
            string part = null;

            try
            {
                string dest = Path.GetFullPath(path);
                string folder = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                part = dest + ".part";
                // Disposing the stream before the move releases the handle, and File.Create
                // truncates any ".part" left by an earlier failure.
                using (FileStream stream = File.Create(part))
                {
                    write(stream);
                }

                File.Move(part, dest, overwrite: true);
                error = null;
                return true;
            }
            catch (Exception failure)
            {
                error = failure;

                if (part is not null)
                {
                    try
                    {
                        File.Delete(part);
                    }
                    catch (Exception)
                    {
                        // the temporary name may never have been written
                    }
                }

                return false;
            }
        }
    }
}
