using System;

namespace PriviRo
{
    /// <summary>
    /// The license server could not be reached.
    /// </summary>
    public class LicenseNetworkException : Exception
    {
        public LicenseNetworkException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
