using System.IO;

namespace Pelbeza.Sys.FS
{
    public class FileSystem
    {
        /// <summary>
        /// Copies all of the files in the given <code>Source</code> directory to the <code>Destination</code>
        /// directory.  If the <code>CopySubDirs</code> parameter is <code>true</code> then the copy will include all
        /// sub directories.
        /// </summary>
        ///
        /// <args>
        /// Source - The source directory that will have it's files copied
        /// Destination - The directory to copy the files to
        /// CopySubDirs - Whether or not to copy the sub directories of the source directory as well
        /// </args>
        ///
        /// <returns>None</returns>
        public static void CopyFolder(string Source, string Destination, bool CopySubDirs)
        {
            // Create the destination directory if it does not exist
            Directory.CreateDirectory(Destination);

            // Copy all the files from the given directory to the destination directory
            string[] files = Directory.GetFiles(Source);
            // File.Copy without an overwrite flag throws if Destination already holds a file of
            // that name, so copying into a populated folder stops partway.
            foreach (string File in files)
                System.IO.File.Copy(File, Path.Combine(Destination, Path.GetFileName(File)));

            // Check to see if we should clone sub directories as well
            if (CopySubDirs)
            {
                // Clone all sub directories
                string[] Directories = Directory.GetDirectories(Source);
                for (int i = 0; i < Directories.Length; i++)
                {
                    string Directory = Directories[i];
                    // For a directory path GetFileName returns its last segment, which names the
                    // matching child under Destination; each level recurses with the same flag.
                    string DirectoryName = Path.GetFileName(Directory);

                    // Copy this sub directory
                    CopyFolder(Path.Combine(Source, DirectoryName), Path.Combine(Destination, DirectoryName), CopySubDirs);
                }
            }
        }

    }
}
