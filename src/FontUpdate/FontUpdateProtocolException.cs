/*
 * Manifest protocol failures derive from IOException, so code that catches IOException also
 * handles them.
 */
using System;
using System.IO;

namespace Bribetro.LostArkManager.FontUpdate
{
    internal sealed class FontUpdateProtocolException : IOException
    {
        internal FontUpdateProtocolException(string message) : base(message)
        {
        }

        internal FontUpdateProtocolException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
