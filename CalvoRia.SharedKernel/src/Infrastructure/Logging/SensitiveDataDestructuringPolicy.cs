using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CalvoRia.SharedKernel.Infrastructure.Logging;

/// <summary>
/// Serilog destructuring policy that automatically redacts sensitive properties.
/// This prevents accidental exposure of secrets in logs.
/// </summary>
public sealed class SensitiveDataDestructuringPolicy : IDestructuringPolicy
{
    /// <summary>
    /// These are matched as case-insensitive substrings of property names, so AccessTokenExpiry and
    /// SecretaryName are redacted too.
    /// </summary>
    private static readonly string[] SensitiveKeywords =
    {
        "Password",
        "Secret",
        "Token",
        "Credential",
        "ApiKey",
        "ConnectionString",
        "Thumbprint",
        "Certificate",
        "PrivateKey"
    };

    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
    {
        result = null;

        // Collections are left to Serilog, which renders them as sequences.
        if (value == null || !value.GetType().IsClass || value.GetType() == typeof(string) || value is System.Collections.IEnumerable)
        {
            return false;
        }

        // Only public properties are read, static ones included; fields are not written.
        var properties = value.GetType().GetProperties();
        var logEventProperties = new List<LogEventProperty>();

        foreach (var prop in properties)
        {
            // Indexers need arguments; reading one without them throws.
            if (prop.GetIndexParameters().Length > 0) continue;

            // The getter runs before the name check, so sensitive properties are still read.
            var propValue = prop.GetValue(value);

            if (IsSensitive(prop.Name))
            {
                logEventProperties.Add(new LogEventProperty(prop.Name, new ScalarValue("***REDACTED***")));
            }
            else
            {
                // Nested values go back through the factory with destructuring on, so nested
                // objects pass through the configured policies as well.
                logEventProperties.Add(new LogEventProperty(
                    prop.Name,
                    propertyValueFactory.CreatePropertyValue(propValue, destructureObjects: true)));
            }
        }

        result = new StructureValue(logEventProperties, value.GetType().Name);
        return true;
    }

    private static bool IsSensitive(string propertyName)
    {
        return Array.Exists(SensitiveKeywords, k =>
            propertyName.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
}
