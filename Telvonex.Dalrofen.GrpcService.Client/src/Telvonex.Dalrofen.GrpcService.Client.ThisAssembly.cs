#pragma warning disable
using System.Reflection;

/// <content>
/// Exposes information about this assembly that was collected at build time.
/// </content>
[global::System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly {
    /// <summary>
    /// The version of the assembly in source control.
    /// Typically used in documentation or for NuGet package versioning.
    /// </summary>
    internal const string AssemblyInformationalVersion = "0.2.480-preview+74e1e5d5fc";

    /// <summary>
    /// The SHA-1 of the git commit that last modified this source code.
    /// </summary>
    internal const string GitCommitId = "74e1e5d5fc3e1fbcfd9e3d065c2fe8da6cc537af";

    /// <summary>
    /// The UTC date and time when the last commit to modify this assembly was authored.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639252958400000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The UTC date and time when the last commit to modify this assembly was authored.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitAuthorDate = new global::System.DateTime(639252958400000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// Whether this build comes from an actual release git tag.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// Whether this build comes from any kind of pre-release git tag.
    /// </summary>
    internal const bool IsPrerelease = true;

    /// <summary>
    /// The file version of the assembly in source control.
    /// </summary>
    internal const string AssemblyFileVersion = "0.2.480.29921";

    /// <summary>
    /// The version of the assembly in source control.
    /// Typically used for strong-naming the assembly.
    /// </summary>
    internal const string AssemblyVersion = "0.2.0.0";

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Telvonex.Dalrofen.GrpcService.Client";

    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Telvonex.Dalrofen.GrpcService.Client";

    /// <summary>
    /// The build configuration of the assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The root namespace of the assembly.
    /// </summary>
    internal const string RootNamespace = "Telvonex.Dalrofen.GrpcService.Client";
}
