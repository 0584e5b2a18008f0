/*
 * Error for a failed service request that carries a code and a retry flag alongside the message.
 */
using System;

#nullable enable

namespace PriviRo.AiRender.Core.Generation
{
    public sealed class ProviderRequestException : Exception
    {
        private readonly string _code;
        private readonly bool _isRetryable;
        /// <summary>
        /// Retry defaults to false, so callers must set it explicitly.
        /// </summary>
        public ProviderRequestException(string code, string message, bool isRetryable = false) : base(message) { _code = code; _isRetryable = isRetryable; }
        public string Code => _code;
        public bool IsRetryable => _isRetryable;
    }
}
