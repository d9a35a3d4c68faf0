/*
 * Resolves the screenshot folder and saves PNG bytes there under a unique name. The bytes go to a
 * .part file that is then renamed, so the final name appears only after every byte is written.
 */
using System;
using System.IO;

namespace ValheimPhotoMode;

internal static class PhotoFiles
{
    internal static string DirectoryPath(string configured)
    {
        // A configured path has environment variables expanded and is made absolute.
        if (!string.IsNullOrWhiteSpace(configured))
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (string.IsNullOrEmpty(pictures))
            pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(pictures))
            throw new IOException("No Pictures or Documents folder is available. Set OutputDirectory in the config.");
        return Path.Combine(pictures, "Valheim Photo Mode");
    }

    internal static string Save(string directory, byte[] png)
    {
        if (png == null || png.Length == 0)
            throw new IOException("Screenshot encoding returned no image.");

        Directory.CreateDirectory(directory);
        var finalName = Path.Combine(directory,
            "Valheim_" +
            DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + "_" +
            Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
        var partName = finalName + ".part";
        var created = false;
        try
        {
            // CreateNew fails rather than overwrite an existing file; the timestamp and random
            // suffix make a name clash unlikely.
            using (var stream = new FileStream(partName, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                created = true;
                stream.Write(png, 0, png.Length);
            }
            File.Move(partName, finalName);
        }
        finally
        {
            // A failed write or rename removes the partial file. The created flag keeps a file
            // made by another call from being deleted.
            if (created && File.Exists(partName))
                File.Delete(partName);
        }
        return finalName;
    }
}
