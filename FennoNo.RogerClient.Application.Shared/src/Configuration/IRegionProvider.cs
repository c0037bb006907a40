/*
 * Looks up region settings and Rabbit options by region id string, and resets.
 */
namespace FennoNo.RogerClient.Application.Shared.Configuration;
public interface IRegionProvider
{
	RegionItem GetRegionItem(string regionId);
	RabbitOptions GetRabbitOptions(string regionId);
	void ResetRegionProvider();
}
