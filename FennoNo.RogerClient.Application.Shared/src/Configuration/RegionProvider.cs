/*
 * Resolves a region id to its region record and RabbitMQ connection options, using a region list
 * downloaded from the General:RegionService URL. The list lives in memory behind a reader-writer
 * lock. Lookups hold the read lock. A download, done only when the list is null or empty, holds
 * the write lock and copies the result to a JSON file in the data application folder. When a
 * download fails, that file is read instead, so the client can still start from the last list it
 * received. ResetRegionProvider clears only the in-memory copy, so the next lookup downloads
 * again.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Helpers;
using FennoNo.RogerClient.Application.Shared.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    public class RegionProvider : IRegionProvider
    {
        private readonly IOptionsSnapshot<StorageOptions> _options;
        private readonly HttpClient _httpClient;
        private readonly ILogger<RegionProvider> _logger;
        private readonly IEventManager _eventManager;
        /// <summary>
        /// Starts empty and is set to null by ResetRegionProvider; GetRegionItem fetches in both
        /// states.
        /// </summary>
        private List<RegionItem> _regionsCache;
        private readonly string _regionsServiceUrl;
        private readonly string _cacheFileName = "regionsCache.dat";
        private readonly ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim();

        public RegionProvider(HttpClient httpClient,
            ILogger<RegionProvider> logger,
            IConfiguration configuration,
            IEventManager eventManager,
            IOptionsSnapshot<StorageOptions> options)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _regionsCache = new List<RegionItem>();
            _regionsServiceUrl = configuration.GetSection("General")["RegionService"];
            _eventManager = eventManager;
            _options = options;
        }

        public void SaveCache()
        {
            try
            {
                // System.Text.Json writes the lowercase property names unchanged, which matches
                // the case-sensitive read in FetchRegions. Within FetchRegions this runs under the
                // write lock; a failed write is only logged, and the in-memory list stays in use.
                var serializedCache = JsonSerializer.Serialize(_regionsCache);
                File.WriteAllText(Path.Combine(_options.Value.DataApplicationFolder, _cacheFileName), serializedCache);
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Operation, ex, "Error while saving the regions cache to file. | Error={Error}", ex.Message);
            }
        }

        private void LoadCache()
        {
            var cachePath = Path.Combine(_options.Value.DataApplicationFolder, _cacheFileName);
            if (File.Exists(cachePath))
            {
                try
                {
                    var serializedCache = File.ReadAllText(cachePath);
                    // A file holding JSON null yields an empty list; a read or parse error is
                    // logged and leaves the current list untouched.
                    _regionsCache = JsonSerializer.Deserialize<List<RegionItem>>(serializedCache) ?? new List<RegionItem>();
                }
                catch (Exception ex)
                {
                    _logger.LogError(LogEvents.Operation, ex, "Error while loading the regions cache to file. | Error={Error}", ex.Message);
                }
            }
        }

        public RegionItem GetRegionItem(string regionId)
        {
            _logger.LogInformation(LogEvents.Startup, "Initializing the region settings");

            _cacheLock.EnterReadLock();
            try
            {
                if (_regionsCache == null || !_regionsCache.Any())
                {
                    // If cache is empty, release read lock and fetch data
                    _cacheLock.ExitReadLock();
                    // The read lock is released first because this lock allows no recursion:
                    // FetchRegions takes the write lock, which would throw if this thread still
                    // held the read lock.
                    FetchRegions();
                    _cacheLock.EnterReadLock();
                }

                // First throws InvalidOperationException when no region matches, which the first
                // catch reports as not found. Both sides are lowered, so "EU" matches an id "eu".
                var region = _regionsCache?.First(r => r.id.ToLowerInvariant() == regionId.ToLowerInvariant());

                if (region != null)
                {
                    _logger.LogInformation(LogEvents.Startup, "Region | Server={Server}, Rabbit={Rabbit}", region.endpoint, region.amqp);
                }

                return region;
            }
            catch (InvalidOperationException ex)
            {
                // Handle case where the specific region ID is not found
                _logger.LogError(LogEvents.Startup, ex, "Region not found! | RegionId={RegionId}, Error={Message}", regionId, ex.Message);
                // The discard leaves the publish unawaited, so the error is rethrown without
                // waiting for the event to be handled.
                _ = _eventManager.PublishAsync(new RegionProviderNotFoundEventData
                {
                    RegionId = regionId,
                    ErrorMessage = ex.Message
                });
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Startup, ex, "Error while loading the regions. | Error={Message}", ex.Message);
                throw;
            }
            finally
            {
                _cacheLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Errors inside the delegate, including a non-success status, fall back to the file cache;
        /// when it holds no regions they are retried, and the last one is thrown.
        /// </summary>
        private void FetchRegions()
        {
            _logger.LogInformation(LogEvents.Startup, "Fetching region data from URL.");

            // The policy's task is waited on synchronously, so the caller stays blocked through
            // every retry delay.
            ExceptionHandlersHelper.GetRetryCommunicationPolicies(_logger, LogEvents.Startup, 8, ExceptionHandlersHelper.GetRetryExponentialStrategy())
                .ExecuteAsync(() =>
                {
                    _cacheLock.EnterWriteLock();
                    try
                    {
                        var response = _httpClient.GetAsync(_regionsServiceUrl).GetAwaiter().GetResult();

                        if (response.IsSuccessStatusCode)
                        {
                            // Names are matched case-sensitively, so the JSON keys must be spelled
                            // exactly like RegionItem's lowercase properties, such as id and amqp.
                            var regions = JsonSerializer.Deserialize<List<RegionItem>>(
                                response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                                new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = false
                                });

                            _regionsCache = regions;
                            SaveCache();  // Save the new data to cache
                            return Task.CompletedTask;
                        }
                        else
                        {
                            _logger.LogError(LogEvents.Startup, $"Failed to fetch regions. Status Code: {response.StatusCode}");
                            throw new HttpRequestException($"Non-success status code: {response.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(LogEvents.Startup, ex, "Fetching region data from URL fail. Trying to load from the cache. | Error={Error}", ex.Message);
                        LoadCache();  // Load from cache on error
                        // With nothing cached the error goes on to the retry policy.
                        if (_regionsCache == null || _regionsCache.Count == 0) throw;
                        return Task.CompletedTask;
                    }
                    finally
                    {
                        _cacheLock.ExitWriteLock();
                    }
                }).GetAwaiter().GetResult();
        }

        private static RabbitOptions ParseUrl(string url)
        {
            if (url.StartsWith("amqps://"))
            {
                var noSchemeUrl = url.Substring("amqps://".Length);
                var colonIndex = noSchemeUrl.IndexOf(':');
                var hostEnd = noSchemeUrl.IndexOf('/');
                if (colonIndex != -1 && hostEnd != -1)
                {
                    var server = noSchemeUrl.Substring(0, colonIndex);
                    var port = noSchemeUrl.Substring(colonIndex + 1, hostEnd - colonIndex - 1);
                    var virtualHost = noSchemeUrl.Substring(hostEnd + 1);
                    return new RabbitOptions { Server = server, Port = int.Parse(port), VirtualHost = $"/{virtualHost}" };
                }
            }
            throw new ArgumentException("Invalid URL format");
        }

        public RabbitOptions GetRabbitOptions(string regionId)
        {
            var region = GetRegionItem(regionId);
            // An unknown id throws inside GetRegionItem, so null arrives here only when
            // GetRegionItem itself returns null.
            if (region == null)
            {
                return null;
            }

            return ParseUrl(region.amqp);
        }

        public void ResetRegionProvider()
        {
            _cacheLock.EnterWriteLock();
            try
            {
                // The cache file is kept, so a failed download after a reset can still fall back
                // to it.
                _regionsCache = null;  // Clear the cache
                _logger.LogInformation(LogEvents.Startup, "Regions cache has been reset.");
            }
            catch (Exception ex)
            {
                _logger.LogError(LogEvents.Startup, ex, "Error occurred while resetting the regions cache.");
            }
            finally
            {
                _cacheLock.ExitWriteLock();
            }
        }
    }
}
