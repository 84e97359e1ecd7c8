namespace CalvoRia.SharedKernel.Contracts.Plugins;

/// <summary>How a source identifies an account. Owned by the source, declared by the plugin.</summary>
public enum AccountNumberKind
{
    /// <summary>Digits; zero-padded to the configured width (Dalrofen practice).</summary>
    Numeric,
    /// <summary>Anything else — Dalrofen streams occasionally mint these; Soltevik's external references can be UUIDs.</summary>
    Lexical
}
