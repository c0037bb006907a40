/*
 * Result of a token request, where State tells whether Token or ErrorResponse carries the payload.
 */
using FennoNo.RogerClient.Application.Shared.Models;
using System.Text.Json.Serialization;

namespace FennoNo.RogerClient.Agent.Models
{
    public class TokenResponse
    {
        public TokenResponseState State;

        [JsonPropertyName("error")]
        public ErrorTokenResponse ErrorResponse;

        [JsonPropertyName("token")]
        public Token Token;

        /// <summary>
        /// No ErrorResponse is set here, so callers that build an error this way get null in that
        /// field.
        /// </summary>
        public static TokenResponse Error()
        {
            return new TokenResponse { State = TokenResponseState.Error };
        }

        /// <summary>
        /// Only Token is filled; ErrorResponse stays null on success.
        /// </summary>
        public static TokenResponse Success(Token token)
        {
            return new TokenResponse { State = TokenResponseState.Success, Token = token };
        }
    }
}
