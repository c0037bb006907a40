/*
 * Internal paper sizes with fixed, non-contiguous numeric codes; None is zero and the default.
 */
namespace FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;

internal enum Paper
{
	None = 0,
	A4 = 5,
	A3 = 6,
	otherSize = 7,
	OtherSize2 = 12,
	A5 = 14,
	B4 = 15,
	B5 = 16,
	Folio = 17,
	Ledger = 18,
	Legal = 19,
	Letter = 20,
	Statement = 21
}
