/*
 * Event data that pairs a token with the token-manager reference it belongs to, such as Tenant or
 * User.
 */
using System;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.RestApi;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient
{
    public class TokenChangedEventArgs : EventArgs
    {
        public TokenChangedEventArgs(Token token, Reference reference)
        {
            Token = token;
            Reference = reference;
        }

        public Token Token { get; }
        public Reference Reference { get; }
    }
}
