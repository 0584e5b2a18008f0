using System;
using System.IO;

namespace PriviRo.AiRender.Core.Database;

/// <summary>Opens the plug-in's local parts database.</summary>
public static class AppDatabaseProvider
{
    /// <summary>
    /// The database file: PriviRo\Database\parts.json under the local application data folder
    /// (~/.local/share under Mono on Linux).
    /// </summary>
    public static string DatabasePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriviRo", "Database", "parts.json");

    /// <summary>The database read from <see cref="DatabasePath"/>, or null when the file does not exist.</summary>
    public static AppDatabase? TryGet()
    {
        if (!File.Exists(DatabasePath))
            return null;

        var database = new AppDatabase(DatabasePath);
        database.Initialize();
        return database;
    }
}
