using System.IO;

/// <summary>
/// Helper methods to assist dialog/file operations.
/// </summary>
internal static class DirectoryCopier
{
    /// <summary>
    /// Helper method to copy a directory to a new location.
    /// </summary>
    /// <param name="sourceDirectory">Directory to copy.</param>
    /// <param name="destinationDirectory">Directory to be copied to.</param>
    /// <param name="isRecursive">Value indicating whether to copy sub-directories.</param>
    public static void CopyDirectory(string sourceDirectory, string destinationDirectory, bool isRecursive)
    {
        // The existence check comes first so a missing source fails with a message naming the path
        // instead of failing later inside GetDirectories.
        var dir = new DirectoryInfo(sourceDirectory);
        if (dir.Exists == false)
            throw new DirectoryNotFoundException("Source directory does not exist or could not be found: "+ sourceDirectory);

        // Get the subdirectories for the specified directory.
        var dirs = dir.GetDirectories();

        // If the destination directory doesn't exist, create it.
        if (Directory.Exists(destinationDirectory) == false)
        {
            // CreateDirectory also creates any missing parent folders of the destination.
            Directory.CreateDirectory(destinationDirectory);
        }

        // Get the files in the directory and copy them to the new location.
        var files = dir.GetFiles();
        foreach (var file in files)
        {
            // Overwrite is false, so copying onto a destination that already holds a file of the
            // same name throws IOException and stops the copy partway.
            file.CopyTo(Path.Combine(destinationDirectory, file.Name), false);
        }

        // If copying subdirectories, copy them and their contents to new location.
        if (isRecursive)
        {
            foreach (var subdir in dirs)
            {
                // Each level repeats the existence check and creates its own destination folder
                // before recursing deeper.
                CopyDirectory(subdir.FullName, Path.Combine(destinationDirectory, subdir.Name), isRecursive);
            }
        }
    }
}
