/*
 * Account credentials for the settings; a blank ClientId makes Program and Client use the
 * Access-Token scheme, and any other value makes them use OAuth2 Bearer tokens.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Selletec.ErpLink.Common;
using Selletec.ErpLink.Contracts;

namespace Selletec.ErpLink.Fortnox
{
    public class Settings : SettingsBase
    {
        public AccountSettings Account { get; set; }

    }

    public class AccountSettings
    {
        [Obsolete]
        public string AuthorizationCode { get; set; }

        public string ClientSecret { get; set; }

        public string ClientId { get; set; }
    }
}
