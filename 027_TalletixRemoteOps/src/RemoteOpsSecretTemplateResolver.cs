/*
 * Replaces each {{name}} placeholder of word characters with its secret value, or with a MISSING
 * marker when the lookup returns null.
 */
using System.Text.RegularExpressions;
using Talletix.Data;

namespace Talletix.RemoteOps;

public static class RemoteOpsSecretTemplateResolver
{
    public static string Resolve(string template, ISecretsService secrets)
        => Regex.Replace(template, @"\{\{(\w+)\}\}", match =>
        {
            var name = match.Groups[1].Value;
            return secrets.GetSecretValue(name) ?? $"{{{{MISSING:{name}}}}}";
        });
}
