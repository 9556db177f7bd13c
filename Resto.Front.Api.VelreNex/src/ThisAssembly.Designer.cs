using System;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.5.109.64445")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute()]
internal static class ThisAssembly
{
    /// <summary>
    /// The semantic version of this assembly.
    /// </summary>
    internal const System.String AssemblyInformationalVersion = "1.24.36+2c3bf2aeee";

    /// <summary>
    /// The name of the configuration under which this assembly was built.
    /// </summary>
    internal const System.String AssemblyConfiguration = "Release";

    /// <summary>
    /// The title of this assembly.
    /// </summary>
    internal const System.String AssemblyTitle = "Resto.Front.Api.VelreNex";

    /// <summary>
    /// The file version stamped into the assembly itself.
    /// </summary>
    internal const System.String AssemblyFileVersion = "1.24.36.11323";

    /// <summary>
    /// The simple name of the assembly.
    /// </summary>
    internal const System.String AssemblyName = "Resto.Front.Api.VelreNex";

    /// <summary>
    /// The four-component assembly version.
    /// </summary>
    internal const System.String AssemblyVersion = "1.24.36.11323";

    /// <summary>
    /// The date that the commit that this assembly was built with was committed, if available. In UTC.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new DateTime(2022, 9, 14, 18, 2, 41, DateTimeKind.Utc);

    /// <summary>
    /// The git object ID for the commit that this assembly was built with, if available.
    /// </summary>
    internal const System.String GitCommitId = "2c3bf2aeee2134f2a34aad155e35d80870685668";

    internal const System.Boolean IsPrerelease = false;

    internal const System.Boolean IsPublicRelease = true;

    /// <summary>
    /// The root namespace of the project that built this assembly.
    /// </summary>
    internal const System.String RootNamespace = "Resto.Front.Api.VelreNex";
}
