/*
 * Error body inside a response envelope: numeric code, message and details.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;

public class RogerErrorResponse
{
    public int Code { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
}
