/*
 * Tests QueuePayloadDisplayProjector, which picks a display label and URL out of a queue payload.
 * By default a blank title is passed over, label wins over name, and a URL is found inside a
 * nested object. Declared options replace the default field lists, while options whose first
 * argument is 2 instead of 1 yield neither a label nor a URL.
 */
using System.Text.Json;
using Talletix.Semantics.Workflows;
using Xunit;

namespace Talletix.Tests.Semantics;

public class QueuePayloadDisplayTests
{
    [Fact]
    public void Shallow_label_and_nested_url_are_found_by_field_priority()
    {
        using var doc = JsonDocument.Parse("""{"name":"fallback","title":"  ","meta":{"url":"https://example.com/a"},"label":"Item A"}""");

        var display = QueuePayloadDisplayProjector.Project(doc.RootElement);

        Assert.Equal("Item A", display.Label);
        Assert.Equal("https://example.com/a", display.Url);
    }

    [Fact]
    public void Declared_fields_replace_defaults_and_invalid_options_show_nothing()
    {
        using var doc = JsonDocument.Parse("""{"title":"T","heading":"H","link":"https://example.com/b"}""");

        var custom = QueuePayloadDisplayProjector.Project(doc.RootElement, new QueuePayloadDisplayOptions(1, ["heading"], ["link"]));
        Assert.Equal(new QueuePayloadDisplay("H", "https://example.com/b"), custom);

        var invalid = QueuePayloadDisplayProjector.Project(doc.RootElement, new QueuePayloadDisplayOptions(2, ["heading"], ["link"]));
        Assert.Equal(new QueuePayloadDisplay(null, null), invalid);
    }
}
