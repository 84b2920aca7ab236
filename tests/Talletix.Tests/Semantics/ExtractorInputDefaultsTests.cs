/*
 * Tests how ExtractorInputDefaults.GeneratedParameters turns an input contract's default values
 * into parameters. Each default appears under an extractor.input.defaults. key, and the contract's
 * default URL becomes a url default. At least one other extractor.input. key without the defaults
 * segment is also produced. A second case shows that two default names differing only in letter
 * case make generation throw.
 */
using System.Text.Json;
using Talletix.Semantics.Extractors;
using Xunit;

namespace Talletix.Tests.Semantics;

public class ExtractorInputDefaultsTests
{
    [Fact]
    public void Defaults_become_full_path_and_legacy_parameters_with_default_url()
    {
        var input = new ExtractorInputContract("schemas/in.json", "object", ["url"], [], false, "https://example.com/",
            new Dictionary<string, JsonElement> { ["companyName"] = JsonSerializer.SerializeToElement("Acme") });

        var parameters = ExtractorInputDefaults.GeneratedParameters(input);

        Assert.Equal("Acme", parameters["extractor.input.defaults.companyName"].GetString());
        Assert.Equal("https://example.com/", parameters["extractor.input.defaults.url"].GetString());
        Assert.Contains(parameters.Keys, key => key.StartsWith("extractor.input.", StringComparison.Ordinal) && !key.Contains(".defaults."));
    }

    [Fact]
    public void Names_differing_only_by_case_are_rejected()
    {
        var input = new ExtractorInputContract("s.json", "object", [], [], false, "",
            new Dictionary<string, JsonElement> { ["url"] = JsonSerializer.SerializeToElement("a"), ["Url"] = JsonSerializer.SerializeToElement("b") });

        Assert.ThrowsAny<Exception>(() => ExtractorInputDefaults.GeneratedParameters(input));
    }
}
