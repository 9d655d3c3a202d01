using System;

namespace AzureADXS.Logic
{
    /// <summary>
    /// Thrown by AzureXS when a call to the directory or its token endpoint fails.
    /// </summary>
    public class AzureException : Exception
    {
        public AzureException(string message) : base(message)
        {
        }

        public AzureException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }
}
