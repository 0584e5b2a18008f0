namespace Analysis
{
    /// <summary>
    /// Property names of a task record as stored in the history file.
    /// </summary>
    internal static class TaskRepositoryFields
    {
        public const string CreatedAtUtc = nameof(PriviRo.AiRender.Core.Generation.GenerationTaskRecord.CreatedAtUtc);
    }
}
