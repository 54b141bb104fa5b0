/*
 * Where the program keeps its files: a PelneVel folder under the user's local application data,
 * created when it is first asked for, and the SQLite database inside it.
 */
using System.IO;

namespace PelneVel.Desktop.Services;

public static class AppPaths
{
    /// <summary>
    /// Read anew on every access, so the folder is created again if it was removed.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneVel");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string DatabasePath => Path.Combine(DataDirectory, "pelnevel.db");
}
