/*
 * Lists the script languages, which Newtonsoft serializes by name instead of number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talletix;

[JsonConverter(typeof(StringEnumConverter))]
public enum ScriptLanguage
{
    Lua,
    JavaScript,
    Janet,
}
