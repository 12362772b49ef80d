/*
 * Turns a request path into an image file's path and content type, or null: it drops any query,
 * needs exactly three segments, unescapes and vets the folder and base name, picks a type table by
 * kind, and returns the path only if the file exists.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Brinobex.Game;

/// <summary>Maps a request path ("avatars/{folder}/{file}" or "pictures/{game}/{file}") to a
/// stored image file and its content type, accepting only safe names and known image types.</summary>
public static class LocalFiles
{
    /// <summary>
    /// Letters, digits, underscore and hyphen only, so no dot or separator survives into the folder
    /// or base name.
    /// </summary>
    private static readonly Regex SafeName = new("^[A-Za-z0-9_-]{1,64}$");

    public static (string, string)? Find(string urlPath, string loadedGameId)
    {
        int query = urlPath.IndexOf('?');
        if (query >= 0) urlPath = urlPath[..query];

        var parts = urlPath.Trim('/').Split('/');
        if (parts.Length != 3) return null;

        string kind = parts[0];
        string folder = Uri.UnescapeDataString(parts[1]);
        string file = Uri.UnescapeDataString(parts[2]);
        string name = Path.GetFileNameWithoutExtension(file);
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (!SafeName.IsMatch(folder) || !SafeName.IsMatch(name)) return null;

        string contentType, root;
        if (kind == "avatars")
        {
            contentType = ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                _ => null
            };
            root = DataPaths.Avatars;
        }
        else if (kind == "pictures" && folder == loadedGameId)
        {
            // Pictures accept fewer types than avatars: ".jpeg" and ".webp" give null here.
            contentType = ext switch
            {
                ".png" => "image/png",
                ".jpg" => "image/jpeg",
                _ => null
            };
            root = DataPaths.Pictures;
        }
        else
        {
            return null;
        }

        if (contentType == null) return null;

        // The file part is rebuilt from the vetted name and lowercased extension, not the raw
        // segment.
        string path = Path.Combine(root, folder, name + ext);
        if (!File.Exists(path)) return null;
        return (path, contentType);
    }
}
