/*
 * Token set kept in token.json; a null expiry makes Authorization refresh.
 */
using System;

namespace Selletec.ErpLink.Fortnox
{
    public class TokenContainer
    {
        public string AccessToken { get; set; }
        public Nullable<DateTime> AccessTokenExpiration { get; set; }
        public string RefreshToken { get; set; }
    }
}
