/*
 * Holds a login token with its UTC expiry time and the user name and role it was issued for.
 */
using System;

namespace Faturacao.ExternalServices.Domain.SAGE
{
    public class TokenLogin
    {
        public string Token { get;set; }
        public DateTime ExpiresAtUtc { get; set; }
        public string Username { get; set; }
        public string Role { get; set; }
        public TokenLogin()
        {
        }
    }
}
