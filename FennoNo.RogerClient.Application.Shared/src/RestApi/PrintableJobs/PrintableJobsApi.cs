using System.Net.Http;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;

/// <summary>
/// Reports the user's print jobs to the server; every call throws HttpRequestDetailedException
/// (with the status code) when the server refuses it.
/// </summary>
public class PrintableJobsApi : RogerApiClient
{
    public PrintableJobsApi(ILogger<PrintableJobsApi> logger, IHttpClientFactory httpClientFactory) : base(logger, httpClientFactory)
    {
    }

    public Task CreateByDesktopClient(CreateByDesktopClientRequest request)
        => SendAsync<object>(HttpMethod.Post, "/api/services/app/PrintableJobs/CreateByDesktopClient", request, Reference.User);

    public Task CreateInCloudByDesktopClient(CreateInCloudByDesktopClientRequest request)
        => SendAsync<object>(HttpMethod.Post, "/api/services/app/PrintableJobs/CreateInCloudByDesktopClient", request, Reference.User);

    public Task AddJobInfoLpmByDesktopClient(AddJobInfoLpmByDesktopClientRequest request)
        => SendAsync<object>(HttpMethod.Post, "/api/services/app/PrintableJobs/AddJobInfoLpmByDesktopClient", request, Reference.User);

    /// <summary>
    /// Made for the desktop client as a whole, so it goes out with the client's tenant token.
    /// </summary>
    public Task DeleteAllByDesktopClient(DeleteAllByDesktopClientInput input)
        => SendAsync<object>(HttpMethod.Post, "/api/services/app/PrintableJobs/DeleteAllByDesktopClient", input, Reference.Tenant);

    public Task<CreateBlobInfoResponse> CreateDocumentBlobInfoAsync(string fileName)
        => SendAsync<CreateBlobInfoResponse>(HttpMethod.Post, WellKnownRogerEndpoints.CreateDocumentByDesktopClient, new CreateBlobInfoInput { Name = fileName }, Reference.User);

    public Task<SuccessDocumentBlobInfoResponse> SuccessDocumentUploadedAsync(SuccessDocumentBlobInfoInput input)
        => SendAsync<SuccessDocumentBlobInfoResponse>(HttpMethod.Post, WellKnownRogerEndpoints.SuccessDocumentUploadByDesktopClient, input, Reference.User);
}
