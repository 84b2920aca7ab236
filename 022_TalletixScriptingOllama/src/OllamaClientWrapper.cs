/*
 * Adapts an OllamaSharp client to the program's LLM provider, generation-options, model-manager,
 * model-catalog and endpoint interfaces. Listing, lookup, pull and delete are thin calls on the
 * shared _client, which SetBaseUrl replaces with one aimed at another server; the connection test,
 * listing and delete turn other failures into false or empty results but rethrow cancellation.
 * Text and vision generation come in buffered and streaming forms, plus ChatAsync. Once a request
 * is under way, each builds an LlmRequestInfo with a short id, a stopwatch and a local timestamp,
 * fills in the response, duration, token estimates and success or error, and raises
 * RequestCompleted once from a finally block.
 */
using System.Runtime.CompilerServices;
using OllamaSharp;
using OllamaSharp.Models;

namespace Talletix.Scripting.Ollama;

/// <summary>
/// Wrapper that implements ILlmProvider using Ollama.
/// </summary>
public sealed class OllamaClientWrapper : ILlmProvider, ILlmGenerationOptionsProvider, ILlmModelManager, ILlmModelCatalog, IConfigurableLlmEndpoint, IDisposable
{
    /// <summary>
    /// Not readonly because SetBaseUrl swaps it; every method reads the current instance when it
    /// makes its call, so later calls go to the new server.
    /// </summary>
    private OllamaApiClient _client;
    private bool _disposed;

    /// <summary>
    /// Event fired when a request completes (success or failure).
    /// </summary>
    public event EventHandler<LlmRequestInfo>? RequestCompleted;

    /// <summary>
    /// The URL is parsed eagerly, so a malformed value throws UriFormatException here rather than
    /// on the first request.
    /// </summary>
    public OllamaClientWrapper(string baseUrl = "http://localhost:11434")
    {
        _client = new OllamaApiClient(new Uri(baseUrl));
    }

    /// <summary>
    /// The new client is fully built before assignment, so a malformed URL throws and leaves the
    /// previous client in place.
    /// </summary>
    public void SetBaseUrl(string baseUrl)
    {
        _client = new OllamaApiClient(new Uri(baseUrl));
    }

    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The token is checked only before the call, since IsRunningAsync is not given it.
            cancellationToken.ThrowIfCancellationRequested();
            return await _client.IsRunningAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from an unreachable server,
            // which reports false.
            throw;
        }
        catch
        {
            // Any other exception, such as a refused connection, counts as not running.
            return false;
        }
    }

    /// <summary>
    /// A second cancellation check follows the listing call because it is not given the token.
    /// </summary>
    public async Task<IReadOnlyList<LlmModelInfo>> GetInstalledModelsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var models = await _client.ListLocalModelsAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // Name is taken as non-null and a missing digest becomes an empty string, so consumers
            // never see a null digest.
            return models.Select(m => new LlmModelInfo
            {
                Name = m.Name!,
                Size = m.Size,
                Digest = m.Digest ?? "",
                ModifiedAt = m.ModifiedAt
            }).ToList();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // An unreachable server and an empty install both give an empty list, which ChatAsync
            // and GetModelAsync treat as no models.
            return Array.Empty<LlmModelInfo>();
        }
    }

    /// <summary>
    /// Matches either the exact name or the name plus a tag, ignoring case, and returns the first
    /// match in server order; for example "llama3" finds "llama3:latest" but not "llama3.1:8b".
    /// </summary>
    public async Task<LlmModelInfo?> GetModelAsync(string modelName, CancellationToken cancellationToken = default)
    {
        var models = await GetInstalledModelsAsync(cancellationToken);
        return models.FirstOrDefault(m =>
            m.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase) ||
            m.Name.StartsWith(modelName + ":", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exceptions from the pull are not caught, unlike DeleteModelAsync, so a failed download
    /// reaches the caller.
    /// </summary>
    public async Task PullModelAsync(string model, Action<LlmModelPullProgress>? onProgress = null, CancellationToken cancellationToken = default)
    {
        await foreach (var progress in _client.PullModelAsync(model, cancellationToken).ConfigureAwait(false))
        {
            // Breaking stops progress reports at once; the check after the loop then turns the
            // early exit into an OperationCanceledException instead of a normal return.
            if (cancellationToken.IsCancellationRequested)
                break;

            // Null progress entries and fields fall back to an empty status and zeros, so the
            // callback always gets a complete object.
            onProgress?.Invoke(new LlmModelPullProgress
            {
                Status = progress?.Status ?? "",
                PercentComplete = progress?.Percent ?? 0,
                Completed = progress?.Completed ?? 0,
                Total = progress?.Total ?? 0
            });
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns true only when the delete call completes without throwing; other errors become false
    /// and cancellation is rethrown.
    /// </summary>
    public async Task<bool> DeleteModelAsync(string model, CancellationToken cancellationToken = default)
    {
        try
        {
            await _client.DeleteModelAsync(model, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Passing null options means CreateRequestOptions sends no Options block, leaving every
    /// setting to the server.
    /// </summary>
    public async Task<string> GenerateAsync(string model, string prompt, string source = "unknown", CancellationToken cancellationToken = default)
    {
        return await GenerateAsyncCore(model, prompt, options: null, source, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GenerateAsync(
        string model,
        string prompt,
        LlmGenerationOptions options,
        string source = "unknown",
        CancellationToken cancellationToken = default)
    {
        // Null is rejected here because a caller choosing this overload must supply options; the
        // plain overload covers the no-options case.
        ArgumentNullException.ThrowIfNull(options);
        return await GenerateAsyncCore(model, prompt, options, source, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Errors are recorded on info and rethrown with throw, so the caller keeps the original
    /// exception and stack while RequestCompleted still fires from finally.
    /// </summary>
    private async Task<string> GenerateAsyncCore(string model, string prompt, LlmGenerationOptions? options, string source, CancellationToken cancellationToken)
    {
        // The "N" format gives 32 hex digits without hyphens; the first 8 serve as a short id for
        // correlating log entries.
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var info = new LlmRequestInfo
        {
            RequestId = requestId,
            Model = model,
            Prompt = prompt,
            Timestamp = DateTime.Now,
            Source = source,
            HasImage = false
        };

        try
        {
            // Stream is false, yet the client still returns an async sequence, so the loop
            // concatenates whatever chunks arrive into one string.
            var request = new GenerateRequest
            {
                Model = model,
                Prompt = prompt,
                Stream = false,
                Options = CreateRequestOptions(options)
            };

            var response = new System.Text.StringBuilder();
            await foreach (var chunk in _client.GenerateAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (chunk?.Response != null)
                    response.Append(chunk.Response);
            }

            var result = response.ToString();
            sw.Stop();

            info.Response = result;
            info.Duration = sw.Elapsed;
            info.Success = true;
            // Token counts are estimates from the text, taken only on success; a failed call
            // leaves them unset.
            info.PromptTokens = LlmRequestInfo.EstimateTokens(prompt);
            info.ResponseTokens = LlmRequestInfo.EstimateTokens(result);

            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            info.Duration = sw.Elapsed;
            info.Success = false;
            info.Error = ex.Message;
            throw;
        }
        finally
        {
            // Raised exactly once per call, after the success or error fields are filled.
            RequestCompleted?.Invoke(this, info);
        }
    }

    public async Task<string> GenerateWithVisionAsync(string model, string prompt, byte[] imageData, string source = "unknown", CancellationToken cancellationToken = default)
    {
        return await GenerateWithVisionAsyncCore(model, prompt, imageData, options: null, source, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> GenerateWithVisionAsync(
        string model,
        string prompt,
        byte[] imageData,
        LlmGenerationOptions options,
        string source = "unknown",
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        return await GenerateWithVisionAsyncCore(model, prompt, imageData, options, source, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same flow as GenerateAsyncCore except that HasImage is true and the image bytes travel as a
    /// single Base64 string in Images.
    /// </summary>
    private async Task<string> GenerateWithVisionAsyncCore(string model, string prompt, byte[] imageData, LlmGenerationOptions? options, string source, CancellationToken cancellationToken)
    {
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var info = new LlmRequestInfo
        {
            RequestId = requestId,
            Model = model,
            Prompt = prompt,
            Timestamp = DateTime.Now,
            Source = source,
            HasImage = true
        };

        try
        {
            // Encoding sits inside the try, so a null image array fails with the error recorded
            // and RequestCompleted still raised.
            var base64Image = Convert.ToBase64String(imageData);
            var request = new GenerateRequest
            {
                Model = model,
                Prompt = prompt,
                Images = new[] { base64Image },
                Stream = false,
                Options = CreateRequestOptions(options)
            };

            var response = new System.Text.StringBuilder();
            await foreach (var chunk in _client.GenerateAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (chunk?.Response != null)
                    response.Append(chunk.Response);
            }

            var result = response.ToString();
            sw.Stop();

            info.Response = result;
            info.Duration = sw.Elapsed;
            info.Success = true;
            info.PromptTokens = LlmRequestInfo.EstimateTokens(prompt);
            info.ResponseTokens = LlmRequestInfo.EstimateTokens(result);

            return result;
        }
        catch (Exception ex)
        {
            sw.Stop();
            info.Duration = sw.Elapsed;
            info.Success = false;
            info.Error = ex.Message;
            throw;
        }
        finally
        {
            RequestCompleted?.Invoke(this, info);
        }
    }

    /// <summary>
    /// Maps the program's settings to Ollama's: Temperature narrows from double to float (0.7
    /// becomes 0.7f), ContextTokens becomes NumCtx and MaxOutputTokens becomes NumPredict; nulls
    /// stay null.
    /// </summary>
    internal static RequestOptions? CreateRequestOptions(LlmGenerationOptions? options)
    {
        return options is null
            ? null
            : new RequestOptions
            {
                Temperature = options.Temperature is null ? null : (float)options.Temperature.Value,
                NumCtx = options.ContextTokens,
                NumPredict = options.MaxOutputTokens
            };
    }

    /// <summary>
    /// Streams the generated response as chunks arrive.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateWithVisionStreamAsync(
        string model,
        string prompt,
        byte[] imageData,
        string source = "unknown",
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Sends no generation options. Each non-null chunk is yielded as it arrives and also kept,
        // so the full text can be reported when the stream ends.
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var info = new LlmRequestInfo
        {
            RequestId = requestId,
            Model = model,
            Prompt = prompt,
            Timestamp = DateTime.Now,
            Source = source,
            HasImage = true
        };

        var response = new System.Text.StringBuilder();
        // The try has only a finally because C# forbids yield return inside a try that has a
        // catch; failure is detected by Success still being false.
        try
        {
            var base64Image = Convert.ToBase64String(imageData);
            var request = new GenerateRequest
            {
                Model = model,
                Prompt = prompt,
                Images = new[] { base64Image },
                Stream = true
            };

            // The client call starts only when the consumer begins enumerating, as for any async
            // iterator.
            await foreach (var chunk in _client.GenerateAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (chunk?.Response != null)
                {
                    response.Append(chunk.Response);
                    yield return chunk.Response;
                }
            }

            // Reached only when the server stream finishes and the consumer has read every chunk.
            sw.Stop();
            info.Response = response.ToString();
            info.Duration = sw.Elapsed;
            info.Success = true;
            info.PromptTokens = LlmRequestInfo.EstimateTokens(prompt);
            info.ResponseTokens = LlmRequestInfo.EstimateTokens(info.Response);
        }
        finally
        {
            // Runs on an exception, on cancellation, or when the consumer stops enumerating early
            // and disposes the iterator; the partial text is reported with a fixed error, while
            // any exception still reaches the consumer.
            if (!info.Success)
            {
                sw.Stop();
                info.Response = response.ToString();
                info.Duration = sw.Elapsed;
                info.Success = false;
                info.Error = "The response stream did not complete.";
                info.PromptTokens = LlmRequestInfo.EstimateTokens(prompt);
                info.ResponseTokens = LlmRequestInfo.EstimateTokens(info.Response);
            }
            RequestCompleted?.Invoke(this, info);
        }
    }

    /// <summary>
    /// Text-only twin of GenerateWithVisionStreamAsync with the same bookkeeping and no options.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamAsync(
        string model,
        string prompt,
        string source = "unknown",
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var info = new LlmRequestInfo
        {
            RequestId = requestId,
            Model = model,
            Prompt = prompt,
            Timestamp = DateTime.Now,
            Source = source,
            HasImage = false
        };

        var response = new System.Text.StringBuilder();
        try
        {
            var request = new GenerateRequest
            {
                Model = model,
                Prompt = prompt,
                Stream = true
            };

            await foreach (var chunk in _client.GenerateAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (chunk?.Response != null)
                {
                    response.Append(chunk.Response);
                    yield return chunk.Response;
                }
            }

            sw.Stop();
            info.Response = response.ToString();
            info.Duration = sw.Elapsed;
            info.Success = true;
            info.PromptTokens = LlmRequestInfo.EstimateTokens(prompt);
            info.ResponseTokens = LlmRequestInfo.EstimateTokens(info.Response);
        }
        finally
        {
            if (!info.Success)
            {
                sw.Stop();
                info.Response = response.ToString();
                info.Duration = sw.Elapsed;
                info.Success = false;
                info.Error = "The response stream did not complete.";
                info.PromptTokens = LlmRequestInfo.EstimateTokens(prompt);
                info.ResponseTokens = LlmRequestInfo.EstimateTokens(info.Response);
            }
            RequestCompleted?.Invoke(this, info);
        }
    }

    /// <summary>
    /// Ollama's chat endpoint. The model defaults to the first installed one; a schema other than
    /// "null" is passed as the response format.
    /// </summary>
    public async Task<string> ChatAsync(Talletix.Scripting.Dtos.LocalLlmInferenceRequest request, CancellationToken cancellationToken = default)
    {
        // With no model named, the first installed one is used; since listing failures yield an
        // empty list, an unreachable server also ends in this InvalidOperationException.
        var model = request.Model ?? (await GetInstalledModelsAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault()?.Name
            ?? throw new InvalidOperationException("No model given and none is installed.");
        var messages = new List<OllamaSharp.Models.Chat.Message>();
        if (!string.IsNullOrEmpty(request.SystemPrompt))
            messages.Add(new OllamaSharp.Models.Chat.Message(OllamaSharp.Models.Chat.ChatRole.System, request.SystemPrompt));
        messages.Add(new OllamaSharp.Models.Chat.Message(OllamaSharp.Models.Chat.ChatRole.User, request.Prompt));
        // The schema JSON is parsed while building the request, before info exists, so malformed
        // JSON throws without raising RequestCompleted.
        var chat = new OllamaSharp.Models.Chat.ChatRequest
        {
            Model = model,
            Messages = messages,
            Stream = false,
            KeepAlive = request.KeepAlive,
            Format = request.OutputSchemaJson is "null" or "" ? null : System.Text.Json.JsonDocument.Parse(request.OutputSchemaJson).RootElement,
            Options = new RequestOptions
            {
                TopK = request.TopK,
                TopP = (float?)request.TopP,
                MinP = (float?)request.MinP,
                Seed = request.Seed,
                Temperature = (float?)request.Temperature,
                NumPredict = request.MaxTokens
            }
        };
        // Reported through RequestCompleted once, as the generate calls are.
        var info = new LlmRequestInfo { RequestId = Guid.NewGuid().ToString("N")[..8], Model = model, Prompt = request.Prompt, Timestamp = DateTime.Now };
        // Timing starts after the request is built, so model resolution and schema parsing are not
        // counted in Duration.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var reply = new System.Text.StringBuilder();
            // A chunk with no message appends nothing, since StringBuilder.Append ignores a null
            // string.
            await foreach (var chunk in _client.ChatAsync(chat, cancellationToken).ConfigureAwait(false))
                reply.Append(chunk?.Message?.Content);
            info.Response = reply.ToString();
            info.Success = true;
            info.PromptTokens = LlmRequestInfo.EstimateTokens(request.Prompt);
            info.ResponseTokens = LlmRequestInfo.EstimateTokens(info.Response);
            return info.Response;
        }
        catch (Exception ex)
        {
            info.Error = ex.Message;
            throw;
        }
        finally
        {
            // Duration is read in finally, so it is set on both success and failure without
            // stopping the watch.
            info.Duration = sw.Elapsed;
            RequestCompleted?.Invoke(this, info);
        }
    }

    /// <summary>
    /// Only sets the flag; once it is set, later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
        }
    }
}
