/*
 * Calls the server to register a log blob upload, then to mark one, by id, as uploaded with its
 * size or as cancelled. Each call is retried up to 3 times, 100 ms apart, on any exception. A null
 * response is logged and turned into an InvalidOperationException. An exception that is still
 * thrown after the retries passes to the caller.
 */
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using Polly;

namespace FennoNo.RogerClient.Application.Shared.Logging
{
	internal class BlobStorageManager : IBlobStorageManager
	{
		private readonly IRogerClient _rogerClient;
		private readonly ILogger<BlobStorageManager> _logger;

		public BlobStorageManager(
			IRogerClient rogerClient,
			ILogger<BlobStorageManager> logger,
			IHttpClientFactory httpClientFactory)
		{
			_logger = logger;
			_rogerClient = rogerClient;
		}

		public async Task CancelBlobUpLoad(long id)
		{
			CancelLogBlobInfoInput requestInput = new CancelLogBlobInfoInput { Id = id };

			// 1 try plus 3 retries: 4 attempts and 300 ms of waiting at most.
			var response = await Policy.Handle<Exception>()
				.WaitAndRetryAsync(3, retry => TimeSpan.FromMilliseconds(100))
				.ExecuteAsync(() => _rogerClient.BlobStorage_CancelBlobUpLoadByDesktopClient(requestInput));

			if (response == null)
			{
				_logger.LogError(LogEvents.Operation, $"Failed to call the CancelBlobUpLoadByDesktopClient endpoint on the server.");
				throw new InvalidOperationException("Failed to call the CancelBlobUpLoadByDesktopClient endpoint on the server");
			}
		}

		public async Task<CreateBlobInfoResponse> CreateLogBlobInfoAsync(string name)
		{
			var requestInput = new CreateBlobInfoInput { Name = name };
			var response = await Policy.Handle<Exception>()
				.WaitAndRetryAsync(3, retry => TimeSpan.FromMilliseconds(100))
				.ExecuteAsync(() => _rogerClient.BlobStorage_CreateLogBlobInfoByDesktopClient(requestInput));

			if (response == null)
			{
				_logger.LogError(LogEvents.Operation, $"Failed to call the CreateLogBlobInfoByDesktopClient endpoint on the server.");
				throw new InvalidOperationException("Failed to call the CreateLogBlobInfoByDesktopClient endpoint on the server");
			}

			// Only the inner Result of the server response is returned; the wrapper is discarded.
			return response.Result;
		}

		public async Task SuccessBlobUploaded(long id, long size)
		{
			var requestInput = new SuccessLogBlobInfoInput { Id = id, Size = size };

			var response = await Policy.Handle<Exception>()
				.WaitAndRetryAsync(3, retry => TimeSpan.FromMilliseconds(100))
				.ExecuteAsync(() => _rogerClient.BlobStorage_SuccessBlobUpLoadByDesktopClient(requestInput));

			if (response == null)
			{
				_logger.LogError(LogEvents.Operation, $"Failed to call the SuccessBlobUpLoadByDesktopClient endpoint on the server.");
				throw new InvalidOperationException("Failed to call the SuccessBlobUpLoadByDesktopClient endpoint on the server");
			}
		}
	}
}
