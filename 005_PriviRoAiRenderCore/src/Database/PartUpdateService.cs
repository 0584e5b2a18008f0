using System;

namespace PriviRo.AiRender.Core.Database;

/// <summary>Keeps the local parts database in step with the background data center.</summary>
public sealed class PartUpdateService
{
    private PartUpdateService()
    {
    }

    public static PartUpdateService Instance { get; } = new PartUpdateService();

    /// <summary>
    /// Version of the data-center data last downloaded into the local database; 0 when nothing has
    /// been downloaded. Throws when the local database cannot be read.
    /// </summary>
    public long GetDataCenterDatabaseVersion()
    {
        var database = AppDatabaseProvider.TryGet();
        if (database == null || !database.IsInitialized)
            throw new InvalidOperationException("本地数据库不可用");

        return database.DataCenterVersion;
    }
}
