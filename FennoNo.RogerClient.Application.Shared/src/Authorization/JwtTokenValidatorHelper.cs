using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace FennoNo.RogerClient.Application.Shared.Authorization
{
    /// <summary>
    /// Checks only the lifetime of a token read with ReadJwtToken and, optionally, its tenant
    /// claim.
    /// </summary>
    public static class JwtTokenValidatorHelper
    {
        /// <summary>
        /// Claim type that ASP.NET Boilerplate uses for the tenant id; it is compared as text
        /// against tenantId.
        /// </summary>
        private const string AbpTenantIdClaimKey = "http://www.aspnetboilerplate.com/identity/claims/tenantId";

        /// <summary>
        /// Returns false for empty, unreadable, not-yet-valid or expired tokens. When tenantId is
        /// given, a missing or different tenant claim also returns false. Each case is logged only
        /// when a logger is passed.
        /// </summary>
        public static bool IsRogerTokenValid(this string tokenStr, ILogger logger = null, EventId eventId = default, int? tenantId = null)
        {
            if (String.IsNullOrEmpty(tokenStr))
            {
                logger?.LogWarning(eventId, "Token is null and is not valid");
                return false;
            }

            var tokenHandler = new JwtSecurityTokenHandler();

            if (!tokenHandler.CanReadToken(tokenStr))
            {
                logger?.LogWarning(eventId, "Token corrupted, can not be read");
                return false;
            }

            var token = tokenHandler.ReadJwtToken(tokenStr);
            // ValidFrom and ValidTo are UTC, so comparing them with local time would shift the
            // window by the UTC offset.
            var now = DateTime.UtcNow;

            // NOTE: According to JWT specification, these datetimes are stored as Unix Epoch time indicating the number of seconds since 1st January 1970
            // https://www.iana.org/assignments/jwt/jwt.xhtml

            if (now < token.ValidFrom)
            {
                logger?.LogWarning(eventId, "Token is not valid yet | ValidFrom={ValidFrom}", token.ValidFrom);
                return false;
            }

            if (now > token.ValidTo)
            {
                logger?.LogWarning(eventId, "Token is expired | ValidTo={ValidTo}", token.ValidTo);
                return false;
            }

            // If tenantId is specified, check for matching tenantId in jwt (e.g. during sign in)
            if (tenantId.HasValue)
            {
                // tenantId 5 becomes "5", so a claim of "05" does not match.
                var tenantIdClaimValue = token.Claims.FirstOrDefault(x => x.Type == AbpTenantIdClaimKey)?.Value;

                if (String.IsNullOrEmpty(tenantIdClaimValue) || !String.Equals(tenantIdClaimValue, tenantId.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    logger?.LogWarning(eventId, "Token does not match specified tenant | ExpectedTenantId={ExpectedTenantId}", tenantId);
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Returns token expiration date whether it is possible to obtain it from the token, otherwise returns DateTime.MinValue
        /// </summary>
        public static DateTime GetExpireAt(string tokenStr)
        {
            if (String.IsNullOrEmpty(tokenStr))
                return DateTime.MinValue;

            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                if (!tokenHandler.CanReadToken(tokenStr))
                    return DateTime.MinValue;

                var token = tokenHandler.ReadJwtToken(tokenStr);
                return token.ValidTo;
            }
            catch (Exception)
            {
                // ignored
            }

            return DateTime.MinValue;
        }

        public static string GetSubject(string tokenStr)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                if (!tokenHandler.CanReadToken(tokenStr))
                    return null;

                var token = tokenHandler.ReadJwtToken(tokenStr);
                return token.Subject;
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Returns the tenant claim as a number, or null when the token cannot be read or has no
        /// numeric tenant claim.
        /// </summary>
        public static int? GetTenantId(string tokenStr)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                if (!tokenHandler.CanReadToken(tokenStr))
                    return null;

                var claim = tokenHandler.ReadJwtToken(tokenStr).Claims.FirstOrDefault(x => x.Type == AbpTenantIdClaimKey)?.Value;
                return int.TryParse(claim, out var tenantId) ? tenantId : null;
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Returns Token with newest expiration date
        /// </summary>
        public static Token GetNewestAccessToken(Token tokenA, Token tokenB)
        {
            // Ties go to tokenB. An unreadable expiry counts as DateTime.MinValue, so a readable
            // token wins, and two nulls give null.
            if (tokenB != null && (tokenA == null || GetExpireAt(tokenA.AccessToken) <= GetExpireAt(tokenB.AccessToken)))
                return tokenB;

            return tokenA;
        }
    }
}
