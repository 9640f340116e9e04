// Stands in for the device plug-ins: the iOS media-library exporter (ITunesExporter), whose media library here
// is a folder of this machine, and the Windows 8 sensor bridge (Windows8Utils), which finds no sensors or touches.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public class ITunesExporter
{
    private const string Scheme = "ipod-library://";
    private const string Suffix = "_export";

    /// <summary>The folder that plays the media library; an item "ipod-library://a/b.mp3" is the file a/b.mp3 in it.</summary>
    public static string LibraryFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);

    /// <summary>Copies the item into persistentDataPath as name + "_export" + its extension, keeping at most
    /// cacheQuota such exports (the newest).</summary>
    public ITunesExporter(string url, string name, int cacheQuota)
    {
        var item = Uri.UnescapeDataString(url.StartsWith(Scheme) ? url.Substring(Scheme.Length) : url);
        var source = Path.Combine(LibraryFolder ?? string.Empty, item);
        if (!File.Exists(source))
        {
            error = "Media library item not found: " + item;
            isDone = true;
            return;
        }
        var folder = Application.persistentDataPath;
        var target = Path.Combine(folder, name + Suffix + Path.GetExtension(source));
        try
        {
            File.Copy(source, target, true);
            File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
            exportedUrl = "file://" + target;
            var old = Directory.GetFiles(folder, "*" + Suffix + ".*").Where(f => f != target)
                .OrderByDescending(File.GetLastWriteTimeUtc).Skip(Math.Max(0, cacheQuota - 1));
            foreach (var f in old)
            {
                File.Delete(f);
            }
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        isDone = true;
    }

    public bool isDone { get; private set; }

    public string error { get; private set; }

    public string exportedUrl { get; private set; }
}

public static class Windows8Utils
{
    public static int GetAccelerometersCount()
    {
        return 0;
    }

    public static bool GetAccelerometerData(int index, ref float x, ref float y, ref float z)
    {
        return false;
    }

    public static int GetTouchesCount()
    {
        return 0;
    }

    public static bool GetTouchData(int index, ref int id, ref int screenX, ref int screenY, ref int x, ref int y)
    {
        return false;
    }
}
