/*
 * Three free-form string properties, carried by each Provider as its extra data.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;

public class AdditionalData
{
    public string AdditionalProp1 { get; set; }
    public string AdditionalProp2 { get; set; }
    public string AdditionalProp3 { get; set; }
}
