using System;

#nullable enable

namespace PriviRo.AiRender.Core.Generation
{
    /// <summary>
    /// One generated image or video returned by a service, with its source location and pixel size.
    /// </summary>
    public sealed class ProviderResult
    {
        private readonly string _resultId;
        private readonly Uri _sourceUri;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Init-only setters make the result immutable once it is constructed.
        /// </summary>
        public string ResultId { get => _resultId; init => _resultId = value; }
        public Uri SourceUri { get => _sourceUri; init => _sourceUri = value; }
        public int Width { get => _width; init => _width = value; }
        public int Height { get => _height; init => _height = value; }
    }
}
