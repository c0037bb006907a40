/*
 * Holds the bearer tokens that OAuth2Handler attaches, one per Reference, in memory, and can
 * mirror them into the secure storage. Load fills memory from storage, AddToken and RemoveToken
 * change both, and RefreshTokenAsync trades a stored refresh token for a new token and stores it
 * through AddToken. InvalidateTokenAsync removes a token and raises TokenInvalidated.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using AutoMapper;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.RestApi;

/// <summary>
/// Keeps one token per Reference in memory; tokens added with saveToSettings are also kept in the
/// secure storage under "Token.&lt;Reference&gt;" and come back with Load.
/// </summary>
public class TokenManager : ITokenManager
{
    /// <summary>
    /// Storage keys are this prefix plus the enum name, so Reference.User is stored under
    /// "Token.User".
    /// </summary>
    private const string StorageKeyPrefix = "Token.";
    /// <summary>
    /// Concurrent because refresh, lookup and removal can run from different threads.
    /// </summary>
    private readonly ConcurrentDictionary<Reference, Token> _tokens = new();
    private readonly ILogger<TokenManager> _logger;
    private readonly IStorage _storage;
    private readonly INoAuthRogerClient _noAuthRogerClient;
    private readonly IMapper _mapper;

    public event EventHandler<TokenInvalidatedEventData> TokenInvalidated;

    public TokenManager(ILogger<TokenManager> logger, IStorage storage, INoAuthRogerClient noAuthRogerClient, IMapper mapper)
    {
        _logger = logger;
        _storage = storage;
        _noAuthRogerClient = noAuthRogerClient;
        _mapper = mapper;
    }

    /// <summary>
    /// Loads into the current dictionary without clearing it, so a token already in memory stays
    /// unless storage holds a replacement for its reference.
    /// </summary>
    public void Initialize()
    {
        Load();
    }

    public void AddToken(Token token, Reference reference, bool saveToSettings = true)
    {
        _logger.LogTrace(LogEvents.TokenManager, "Adding token | Reference={Reference}, Persistent={Persistent}", reference, saveToSettings);
        // Replaces any token already held for the reference.
        _tokens[reference] = token;

        if (saveToSettings)
        {
            // Storage.Save rewrites the whole encrypted file on each call.
            _storage.Save(StorageKeyPrefix + reference, JsonConvert.SerializeObject(token));
        }
    }

    public void RemoveToken(Reference reference)
    {
        _logger.LogTrace(LogEvents.TokenManager, "Removing token | Reference={Reference}", reference);
        _tokens.TryRemove(reference, out _);
        // The key stays in storage with a null value, and Load skips it through its IsNullOrEmpty
        // check.
        _storage.Save(StorageKeyPrefix + reference, null);
    }

    public void Load()
    {
        foreach (var reference in Enum.GetValues<Reference>())
        {
            // Missing and emptied entries, such as those left by RemoveToken, are skipped.
            if (!_storage.TryGetValue(StorageKeyPrefix + reference, out var serializedToken) || string.IsNullOrEmpty(serializedToken))
            {
                continue;
            }

            try
            {
                // A JSON literal null gives a null token, which is skipped.
                var token = JsonConvert.DeserializeObject<Token>(serializedToken);
                if (token != null)
                {
                    _tokens[reference] = token;
                }
            }
            catch (JsonException ex)
            {
                // A damaged entry is logged and skipped; the remaining references still load.
                _logger.LogWarning(LogEvents.TokenManager, "Stored token can not be read | Reference={Reference}, Error={Error}", reference, ex.Message);
            }
        }

        // The count also includes tokens that were already in memory before Load ran.
        _logger.LogInformation(LogEvents.TokenManager, "Tokens loaded | Count={Count}", _tokens.Count);
    }

    /// <summary>
    /// Returns null when there is no token, its refresh token is no longer valid or the server
    /// refuses. The Roger user token is refreshed at TokenAuth, every other one as a desktop
    /// client token.
    /// </summary>
    public async Task<Token> RefreshTokenAsync(Reference reference)
    {
        var token = GetToken(reference);
        if (token == null || !token.RefreshToken.IsRogerTokenValid(_logger, LogEvents.TokenManager))
        {
            return null;
        }

        var input = new RogerDesktopClientRefreshTokenInput { RefreshToken = token.RefreshToken };
        // Only Reference.RogerUser goes to TokenAuth_RefreshToken; every other reference goes to
        // DesktopClient_RefreshToken.
        var refreshed = reference == Reference.RogerUser
            ? MapResult(await _noAuthRogerClient.TokenAuth_RefreshToken(input))
            : MapResult(await _noAuthRogerClient.DesktopClient_RefreshToken(input));

        if (refreshed == null)
        {
            _logger.LogWarning(LogEvents.TokenManager, "Token refresh failed | Reference={Reference}", reference);
            return null;
        }

        // AddToken runs with saveToSettings at its default of true, so the refreshed token is
        // persisted even when the old one was held only in memory.
        AddToken(refreshed, reference);
        return refreshed;
    }

    /// <summary>
    /// Gives null when the response is null, Success is not true or Result is null; otherwise the
    /// result is mapped to a Token.
    /// </summary>
    private Token MapResult<TResult>(RogerResponseBase<TResult> response)
        => response?.Success == true && response.Result != null ? _mapper.Map<Token>(response.Result) : null;

    public Task<bool> InvalidateTokenAsync(Reference reference, Guid? guid = null)
    {
        _logger.LogInformation(LogEvents.TokenManager, "Invalidating token | Reference={Reference}", reference);
        RemoveToken(reference);
        // A caller without a guid still gets a fresh one, so every event carries an id.
        TokenInvalidated?.Invoke(this, new TokenInvalidatedEventData(reference, guid ?? Guid.NewGuid()));
        return Task.FromResult(true);
    }

    public Token GetToken(Reference reference)
    {
        return _tokens.TryGetValue(reference, out var token) ? token : null;
    }

    public void Reset()
    {
        _logger.LogInformation(LogEvents.TokenManager, "Removing all tokens");
        // Each RemoveToken call saves to storage, so the file is rewritten once for each Reference
        // value.
        foreach (var reference in Enum.GetValues<Reference>())
        {
            RemoveToken(reference);
        }
    }
}
