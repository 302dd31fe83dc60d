using System;
using System.IO;
using System.Reflection;
using log4net;

namespace DorsaVio
{
    /// <summary>
    /// Copy One file at a given location to another.
    /// </summary>
    public class FileMover
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Copy one source file to a destination folder and delete the source.
        /// </summary>
        /// <param name="file_path">The source file to copy</param>
        /// <param name="output_folder">The destination folder to copy the file to</param>
        /// <param name="renameFile">Option to rename the file on copy</param>
        public bool Start(string file_path, string output_folder, bool renameFile)
        {
            // The destination folder is created even when the source no longer exists.
            CreateOutputFolder(output_folder);

            string fileName = Path.GetFileName(file_path);
            // Windows accepts the forward slash as a path separator.
            string destPath = output_folder + "/" + fileName;

            if (File.Exists(file_path))
            {
                try
                {
                    log.DebugFormat("File found, starting transfer of: {0}", file_path);

                    if (renameFile == true)
                    {
                        // RemoveCalderaId returns the plain file name, so the destination matches
                        // the one built above.
                        string newFileName = RemoveCalderaId(file_path);
                        destPath = output_folder + "/" + newFileName;
                    }

                    // Copy the file, and delete whats locally.
                    var copyResult = CopyFile(file_path, destPath);

                    // The source is deleted only after a successful copy; on failure it stays for
                    // the next folder check. The copy overwrites, so a file of the same name in
                    // the destination is replaced.
                    if (copyResult == true)
                    {
                        DeleteFile(file_path);
                        return true;
                    }

                    // False means the source vanished between the two existence checks.
                    return false;
                }
                catch (Exception ex)
                {
                    log.DebugFormat("Caught error, retrying move later: {0}", ex.Message);

                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the plain file name of a path
        /// </summary>
        /// <param name="filePath">Full file path on the drive</param>
        /// <returns></returns>
        private string RemoveCalderaId(string filePath)
        {
            // A null, empty or whitespace path gives an empty string.
            if (!String.IsNullOrWhiteSpace(filePath))
            {
                return Path.GetFileName(filePath);
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes the characters leading by a split string. Best to use a _ underscore
        /// </summary>
        /// <param name="text">The name to alter</param>
        /// <param name="stopAt">Which character to stop on. For the front it's the number</param>
        /// <returns></returns>
        private string RemoveLeadingString(string text, string stopAt = "_")
        {
            // Drops everything up to and including the first separator, so "123_job.plt" gives
            // "job.plt". With no separator the result is empty.
            if (!String.IsNullOrWhiteSpace(text))
            {
                int charLocation = IndexOfNth(text, stopAt, 0) + 1;

                if (charLocation > 0)
                {
                    return text.Substring(charLocation);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// nth is zero-based: ("a_b_c", "_", 1) returns 3. Returns -1 when there are fewer than nth
        /// + 1 matches, and throws for a negative nth.
        /// </summary>
        public int IndexOfNth(string str, string value, int nth = 0)
        {
            if (nth < 0)
            {
                throw new ArgumentException("Can not find a negative index of substring in string. Must start with 0");
            }

            int offset = str.IndexOf(value);
            for (int i = 0; i < nth; i++)
            {
                if (offset == -1)
                    return -1;
                offset = str.IndexOf(value, offset + 1);
            }

            return offset;
        }

        /// <summary>
        /// Creates the directory if it doesn't exist
        /// </summary>
        /// <param name="output_folder"></param>
        /// <returns></returns>
        private string CreateOutputFolder(string output_folder)
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(output_folder))
            {
                Directory.CreateDirectory(output_folder);

            }
            return output_folder;
        }

        /// <summary>
        /// Copies a file and returns true/false if successful
        /// </summary>
        /// <param name="file_path">The file path to the file in question</param>
        /// <param name="local_path">The file path for where we are attempting placing it</param>
        /// <returns>A true false statement</returns>
        private bool CopyFile(String file_path, String local_path)
        {
            log.DebugFormat("Copying file to: {0}", local_path);
            if (File.Exists(file_path))
            {
                File.Copy(file_path, local_path, true);
                log.DebugFormat("Finished copying file to: {0}", local_path);
                return true;
            }
            else
            {
                log.DebugFormat("File not found to copy: " + file_path);
                return false;
            }
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="file_path">The file part to delete relative to the machine</param>
        private void DeleteFile(String file_path)
        {
            log.DebugFormat("Deleting file: {0}", file_path);
            // Does nothing when the file is already gone.
            if (File.Exists(file_path))
            {
                File.Delete(file_path);
            }
        }
    }
}
