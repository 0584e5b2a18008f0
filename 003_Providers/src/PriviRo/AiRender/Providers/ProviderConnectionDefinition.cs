namespace PriviRo.AiRender.Providers
{
    /// <summary>
    /// Provider ids as stored in ProviderConnectionSettings.ProviderId.
    /// </summary>
    public static class ProviderConnectionDefinition
    {
        public const string VolcengineProviderId = "volcengine-ark-cn";
    }
}
