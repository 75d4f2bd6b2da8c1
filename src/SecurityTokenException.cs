using System;

namespace MinoTia.Security.Saml20
{
    /// <summary>
    /// Defines a class that reperesnts the Security Token exception/
    /// </summary>
    public class SecurityTokenException : SystemException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityTokenException"/> class.
        /// </summary>
        /// <param name="message"></param>
        public SecurityTokenException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityTokenException"/> class.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public SecurityTokenException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
