/*
 * AutoMapper profile that turns the server's token response into the client's Token model.
 */
using AutoMapper;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

namespace FennoNo.RogerClient.Application.Shared
{
    public class SharedModuleCustomMapperProfile : Profile
    {
        public SharedModuleCustomMapperProfile()
        {
            // Each member is mapped explicitly. Two names differ between the types:
            // ExpireInSeconds becomes ExpiresIn, and RefreshTokenExpireInSeconds becomes
            // RefreshTokenExpireIn. The other members keep the same names on both sides.
            CreateMap<RogerDesktopClientTokenResponse, Token>()
                .ForMember(m => m.AccessToken, p => p.MapFrom(f => f.AccessToken))
                .ForMember(m => m.ExpiresIn, p => p.MapFrom(f => f.ExpireInSeconds))
                .ForMember(m => m.RefreshToken, p => p.MapFrom(f => f.RefreshToken))
                .ForMember(m => m.RefreshTokenExpireIn, p => p.MapFrom(f => f.RefreshTokenExpireInSeconds))
                .ForMember(m => m.ControlKey, p => p.MapFrom(f => f.ControlKey))
                .ForMember(m => m.DesktopClientId, p => p.MapFrom(f => f.DesktopClientId))
                .ForMember(m => m.UserId, p => p.MapFrom(f => f.UserId))
                .ForMember(m => m.TenantId, p => p.MapFrom(f => f.TenantId));
        }
    }
}
