/*
 * Builds AutoMapper maps that turn three different authentication responses into one shared Token
 * model. The constructor declares each source type's map: two server token responses and an MSAL
 * AuthenticationResult. Members not listed map by AutoMapper's same-name convention.
 */
using System;
using AutoMapper;
using Microsoft.Identity.Client;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.TokenAuth;

namespace FennoNo.RogerClient.Agent.Shared.AutoMapper
{
    public class AgentCustomMapperProfile : Profile
    {
        public AgentCustomMapperProfile()
        {
            // TenantId is ignored here, so the mapped Token keeps its default tenant value.
            CreateMap<RogerAuthenticationTokensResponse, Token>()
                .ForMember(m => m.AccessToken, p => p.MapFrom(f => f.AccessToken))
                .ForMember(m => m.RefreshToken, p => p.MapFrom(f => f.RefreshToken))
                .ForMember(m => m.ExpiresIn, p => p.MapFrom(f => f.ExpireInSeconds))
                .ForMember(m => m.TenantId, p => p.Ignore());

            // MSAL gives an absolute expiry, so ExpiresIn is the time left when the map runs. For
            // example, if ExpiresOn is 3600 seconds after DateTime.Now, ExpiresIn is 3600, and it
            // turns negative if the token has already expired. RefreshToken is ignored because
            // this source has none.
            CreateMap<AuthenticationResult, Token>()
                .ForMember(m => m.AccessToken, p => p.MapFrom(f => f.AccessToken))
                .ForMember(m => m.RefreshToken, p => p.Ignore())
                .ForMember(m => m.ExpiresIn, p => p.MapFrom(f => (f.ExpiresOn - DateTime.Now).TotalSeconds))
                .ForMember(m => m.IdToken, p => p.MapFrom(f => f.IdToken))
                .ForMember(m => m.UniqueId, p => p.MapFrom(f => f.UniqueId))
                .ForMember(m => m.TokenType, p => p.MapFrom(f => f.TokenType))
                .ForMember(m => m.TenantId, p => p.MapFrom(f => f.TenantId));

            // Only this map also carries the refresh-token lifetime, control key, desktop client
            // id and user id.
            CreateMap<RogerDesktopClientTokenResponse, Token>()
                .ForMember(m => m.AccessToken, p => p.MapFrom(f => f.AccessToken))
                .ForMember(m => m.RefreshToken, p => p.MapFrom(f => f.RefreshToken))
                .ForMember(m => m.ExpiresIn, p => p.MapFrom(f => f.ExpireInSeconds))
                .ForMember(m => m.RefreshTokenExpireIn, p => p.MapFrom(f => f.RefreshTokenExpireInSeconds))
                .ForMember(m => m.ControlKey, p => p.MapFrom(f => f.ControlKey))
                .ForMember(m => m.DesktopClientId, p => p.MapFrom(f => f.DesktopClientId))
                .ForMember(m => m.UserId, p => p.MapFrom(f => f.UserId))
                .ForMember(m => m.TenantId, p => p.MapFrom(f => f.TenantId));
        }
    }
}
