#pragma warning disable
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Provides compile-time C# constants reflecting information about this assembly and the
/// holds information previously found in MSBuild properties.
/// Some well-known information from the AssemblyInfo task is also included here.
/// </summary>
[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.9.50.28654")]
static partial class ThisAssembly {
	/// <summary>Gets the OS-friendly version number of this assembly.</summary>
	internal const string AssemblyFileVersion = "1.0.295.52108";
	/// <summary>Gets the SemVer 2.0-compliant version of this assembly (nuget package version).</summary>
	internal const string AssemblyInformationalVersion = "1.0.295+cb8c8ed0f6";
	/// <summary>Gets the configuration of the build (Debug/Sandbox/Release) used to produce this build.</summary>
	internal const string AssemblyConfiguration = "Release";
	/// <summary>Gets the standard assembly-versioning number for this project.</summary>
	internal const string AssemblyVersion = "1.0.0.0";
	/// <summary>Gets the name of this assembly if parsed by Nerdbank.GitVersioning or similar tools.</summary>
	internal const string AssemblyName = "Telvonex.Soltevik.SecureConfig";
	/// <summary>Gets the root namespace of this assembly.</summary>
	internal const string RootNamespace = "Telvonex.Soltevik.SecureConfig";
	/// <summary>Gets the name of the project within this assembly.</summary>
	internal const string AssemblyTitle = "Telvonex.Soltevik.SecureConfig";
	/// <summary>Gets a value indicating whether this build was produced from a public release branch.</summary>
	internal const bool IsPublicRelease = true;
	/// <summary>Gets a value indicating whether this build had uncommitted changes when it was built.</summary>
	internal const bool IsPrerelease = false;
	/// <summary>Gets the full git commit ID used during the build.</summary>
	internal const string GitCommitId = "cb8c8ed0f6d45c906e2faa3b8fb9114eb92ee5f8";
	/// <summary>Gets the date/time of the last git commit.</summary>
	internal static readonly DateTime GitCommitDate = DateTime.SpecifyKind(new DateTime(639212969780000000), DateTimeKind.Utc);
	/// <summary>Gets the date/time of the last git commit to the file used during the build.</summary>
	internal static readonly DateTime GitCommitAuthorDate = DateTime.SpecifyKind(new DateTime(639212969780000000), DateTimeKind.Utc);
}
