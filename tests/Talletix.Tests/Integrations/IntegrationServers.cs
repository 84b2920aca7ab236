using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Talletix.Scripting;
using Talletix.Scripting.Elasticsearch;
using Talletix.Scripting.Html;
using Talletix.Scripting.MongoDb;
using Talletix.Scripting.Ollama;
using Talletix.Scripting.Postgres;
using Talletix.Scripting.S3;

namespace Talletix.Tests.Integrations;

/// <summary>
/// Addresses of the servers stubs/start-test-servers.sh starts, overridable by environment
/// variables, and the integration services as the desktop registration builds them.
/// </summary>
internal static class IntegrationServers
{
    public static string Postgres => Env("TALLETIX_TEST_POSTGRES", "Host=127.0.0.1;Port=5432;Username=talletix_test;Password=talletix_test;Database=talletix_test");
    public static string S3 => Env("TALLETIX_TEST_S3", "http://127.0.0.1:5005");
    public static string MongoDb => Env("TALLETIX_TEST_MONGODB", "mongodb://127.0.0.1:27017/talletix_test");
    public static string Elasticsearch => Env("TALLETIX_TEST_ELASTICSEARCH", "http://127.0.0.1:9200");
    public static string Ollama => Env("TALLETIX_TEST_OLLAMA", "http://127.0.0.1:11434");

    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;

    public static string Unique(string prefix) => $"{prefix}{Guid.NewGuid():N}"[..(prefix.Length + 12)];

    /// <summary>
    /// Fails at once, naming the script to run, when nothing listens on the server's port.
    /// </summary>
    public static void Require(string name, string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(2)))
                throw new TimeoutException();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"{name} is not running on {host}:{port}; start it with stubs/start-test-servers.sh.", ex);
        }
    }

    public static void Require(string name, Uri uri) => Require(name, uri.Host, uri.Port);

    /// <summary>
    /// The full desktop integrations, with the capability provider forwarded to the registry as the
    /// runtime registration does.
    /// </summary>
    public static ServiceProvider DesktopServices(Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IScriptIntegrationCapabilityProvider>(sp => sp.GetRequiredService<ScriptIntegrationRegistry>());
        services.AddTalletixFullScriptIntegrations();
        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }
}
