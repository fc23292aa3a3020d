using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

namespace TortaTra.Core;

/// <summary>
/// Files the DLL carries as embedded resources, named
/// <c>TortaTra.files.&lt;name&gt;</c>.
/// </summary>
internal static class Packed
{
    /// <summary>
    /// Resource names are the assembly's default namespace, the folder and the file name joined by
    /// dots.
    /// </summary>
    private const string Prefix = "TortaTra.files.";
    private static readonly Assembly Own = typeof(Packed).Assembly;
    /// <summary>
    /// Built lazily on the first lookup and never rebuilt; names are matched without regard to
    /// case.
    /// </summary>
    private static HashSet<string> _names;

    /// <summary>Whether the file was packed into this DLL.</summary>
    internal static bool Has(string file)
    {
        if (string.IsNullOrEmpty(file))
            return false;
        if (_names == null)
        {
            _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in Own.GetManifestResourceNames())
                if (name.StartsWith(Prefix))
                    _names.Add(name.Substring(Prefix.Length));
        }
        return _names.Contains(file);
    }

    /// <summary>Bytes of a packed file, or null when it is not in the DLL.</summary>
    internal static byte[] Bytes(string file)
    {
        if (!Has(file))
            return null;
        using var stream = Own.GetManifestResourceStream(Prefix + file);
        // The name set ignores case but the stream lookup does not, so a name differing only in
        // case can pass Has and still return null here.
        if (stream == null)
            return null;
        var data = new byte[stream.Length];
        // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is full
        // or the stream ends.
        for (int read = 0; read < data.Length;)
        {
            int n = stream.Read(data, read, data.Length - read);
            if (n <= 0)
                break;
            read += n;
        }
        return data;
    }

    /// <summary>A packed image as a texture, with or without mipmaps.</summary>
    internal static Texture2D Texture(string file, bool mipmaps = true)
    {
        byte[] data = Bytes(file);
        if (data == null)
            return null;
        // The 2×2 size is a placeholder; LoadImage replaces size and format with those of the
        // image.
        var tex = mipmaps
            ? new Texture2D(2, 2)
            : new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.name = nameof(TortaTra) + "_" + file;
        if (Jotunn.Utils.AssetUtils.LoadImage(tex, data))
            return tex;
        // A texture that failed to load is destroyed so it does not linger as an unused Unity
        // object.
        UnityEngine.Object.Destroy(tex);
        return null;
    }

    internal static Sprite Sprite(string file)
    {
        var tex = Texture(file);
        return tex != null
            ? UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.zero)
            : null;
    }

    /// <summary>
    /// The file written out under BepInEx/cache, for readers that want a path.
    /// Rewritten only when the content changed.
    /// </summary>
    internal static string AsFile(string file)
    {
        byte[] data = Bytes(file);
        if (data == null)
            return null;
        try
        {
            string dir = Path.Combine(Paths.CachePath, nameof(TortaTra));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, file);
            // Comparing content before writing leaves the file and its timestamp untouched when
            // nothing changed.
            if (!File.Exists(path) || !Same(File.ReadAllBytes(path), data))
                File.WriteAllBytes(path, data);
            return path;
        }
        catch (Exception e)
        {
            Log.Warning("Could not write " + file + " to the cache: " + e.Message);
            return null;
        }
    }

    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length)
            return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i])
                return false;
        return true;
    }
}
