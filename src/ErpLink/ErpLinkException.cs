/*
 * An exception that only carries a message to the base Exception.
 */
using System;

namespace Selletec.ErpLink.Components
{
    public class ErpLinkException : Exception
    {
        public ErpLinkException(string message)
            : base(message)
        {
        }
    }
}
