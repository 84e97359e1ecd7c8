/// <summary>
/// Holds the assembly's build and version metadata as constants: configuration, file, informational
/// and assembly versions, names, commit identifiers and timestamps, and whether the build is a
/// prerelease and a public release, so code in the assembly can read them without reflection.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.472.51986";
    internal const string AssemblyInformationalVersion = "1.0.472-alpha+cb12d0f01d";
    internal const string AssemblyName = "CalvoRia.Modules.Payslips";
    internal const string AssemblyTitle = "CalvoRia.Modules.Payslips";
    internal const string AssemblyVersion = "1.0.472.0";
    internal const string GitCommitId = "cb12d0f01dc1620b566f51dfb83fc7fb63724aba";
    /// <summary>
    /// Both commit timestamps are built from a tick count marked as UTC rather than parsed from
    /// text.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639288922190000000L, global::System.DateTimeKind.Utc);
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639288922190000000L, global::System.DateTimeKind.Utc);
    internal const bool IsPrerelease = true;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "CalvoRia.Modules.Payslips";
}
