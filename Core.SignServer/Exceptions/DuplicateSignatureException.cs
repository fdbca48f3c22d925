/*
 * Rewraps an ArgumentException as the repeated-signature-field error, keeping its message and
 * inner exception.
 */
using System;

namespace Core.SignServer.Exceptions
{
    public class DuplicateSignatureException : Exception
    {
        public DuplicateSignatureException(ArgumentException e) : base(e.Message, e) { }
    }
}
