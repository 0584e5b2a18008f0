using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PriviRo.AiRender.Core.Models;

namespace PriviRo.AiRender.Core.Database;

/// <summary>
/// The plug-in's local parts database: one JSON file holding what was downloaded from the data
/// center (its version, the part attachments, the part search indexes and the materials).
/// </summary>
public sealed class AppDatabase
{
    public AppDatabase(string path)
    {
        Path = path;
    }

    [JsonIgnore]
    public string Path { get; }

    /// <summary>True once the file has been read; a file that is not valid JSON leaves it false.</summary>
    [JsonIgnore]
    public bool IsInitialized { get; private set; }

    /// <summary>Version of the downloaded data-center data; 0 when nothing has been downloaded.</summary>
    public long DataCenterVersion { get; set; }

    public List<UserDataLink> Attachments { get; set; } = new List<UserDataLink>();

    public List<SearchIndex> SearchIndexes { get; set; } = new List<SearchIndex>();

    public List<MaterialDefinition> Materials { get; set; } = new List<MaterialDefinition>();

    /// <summary>Reads the file into this instance.</summary>
    public void Initialize()
    {
        try
        {
            JsonConvert.PopulateObject(File.ReadAllText(Path), this);
            IsInitialized = true;
        }
        catch (JsonException)
        {
            IsInitialized = false;
        }
    }
}
