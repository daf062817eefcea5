/*
 * Covers the task's validation rules through data-driven cases, the search for the engine along
 * MinoNexPath and PATH, and what the engine gets back from the task's callbacks for output groups,
 * path variables and logging. Each test starts a fresh Workspace, changes the task, runs Execute
 * and compares the complete, ordered lists of errors and warnings, or the files and properties
 * that result. The discovery tests replace the process's PATH only for the length of one Execute
 * call.
 */
using IsCoCreate;
using Microsoft.Build.Framework;

namespace MinoNex.Tasks.Tests;

/// <summary>
/// The validation rules: each bad setting gives its own message, and a duplicate only warns.
/// </summary>
public class ValidationTests
{
    /// <summary>
    /// Each row holds a name, an action that spoils one setting of an otherwise valid task, the
    /// expected errors in order and the expected warnings in order. Some rules split their report:
    /// missing merge module folders give one error plus one warning per folder. A project staged
    /// without OutputGroup metadata warns on that item, then errors on the next item that names the
    /// project. Build types are matched case-sensitively, so "complete" fails. A missing output
    /// file is reported with its group in lower case ("primary").
    /// </summary>
    public static TheoryData<string, Action<Workspace, MinoNex>, string[], string[]> Cases => new()
    {
        { "missing OutDir", (ws, t) => t.OutDir = "/none/out",
            new[] { "The output folder '/none/out' does not exist." }, new string[0] },
        { "merge module folders", (ws, t) => t.MergeModulePath = new[] { "/none/a", "/none/b" },
            new[] { "One or more merge module folders do not exist." },
            new[] { "The merge module folder '/none/a' does not exist.", "The merge module folder '/none/b' does not exist." } },
        { "path variable without a name", (ws, t) => t.PathVariables = new[] { Workspace.Item(ws.Files) },
            new[] { "The path variable item '{files}' has no PathVariable metadata." }, new string[0] },
        { "path variable folder", (ws, t) => t.PathVariables = new[] { Workspace.PathVariable("Files", "/none/files") },
            new[] { "The folder '/none/files' of path variable 'Files' does not exist." }, new string[0] },
        { "define without a token", (ws, t) => t.PreprocessorDefines = new[] { Workspace.Item("1") },
            new[] { "The preprocessor define '1' has no Token metadata." }, new string[0] },
        { "override without a property", (ws, t) => t.PropertyOverrides = new[] { Workspace.Item("Acme") },
            new[] { "The property override 'Acme' has no Property metadata." }, new string[0] },
        { "output without a project name", (ws, t) => t.OutputGroups = new[] { Workspace.Item(ws.ProjectFile, ("OutputGroup", "Primary")) },
            new[] { "The output group item '{project}' has no Name metadata." }, new string[0] },
        { "project staged twice for redirection", (ws, t) => t.OutputGroups = new[] { Workspace.Item("a", ("Name", "Lib")), Workspace.Item("b", ("Name", "Lib")) },
            new[] { "The item 'b' stages project 'Lib' again; a project staged without OutputGroup metadata is staged once." },
            new[] { "The item 'a' stages project 'Lib' without OutputGroup metadata; the project is used for redirection only and none of its outputs are included." } },
        { "project staged for redirection, then with a group", (ws, t) => t.OutputGroups = new[] { Workspace.Item("a", ("Name", "Lib")), Workspace.Item(ws.ProjectFile, ("Name", "Lib"), ("OutputGroup", "Primary")) },
            new[] { "The item '{project}' stages project 'Lib' again; a project staged without OutputGroup metadata is staged once." },
            new[] { "The item 'a' stages project 'Lib' without OutputGroup metadata; the project is used for redirection only and none of its outputs are included." } },
        { "missing output file", (ws, t) => t.OutputGroups = new[] { Workspace.Item("/none/Lib.dll", ("Name", "Lib"), ("OutputGroup", "Primary")) },
            new[] { "The output file of item '/none/Lib.dll' (project 'Lib', output group 'primary') does not exist." }, new string[0] },
        { "build type in lower case", (ws, t) => t.Build = "complete",
            new[] { "'complete' is not a build type: use Complete, Compile, Tables, FilesAndTables or UpgradeOnly." }, new string[0] },
        { "missing MSI validator", (ws, t) => t.RunMsiValidator = new[] { Workspace.Item(ws.ProjectFile), Workspace.Item("/none/b.cub") },
            new[] { "Not every MSI validator in RunMsiValidator exists; the first one given is '{project}'." }, new string[0] },
        { "missing .NET utility folder", (ws, t) => t.DotNetUtilPath = "/none/util",
            new[] { "The .NET utility folder '/none/util' must exist and hold RegAsm.exe and InstallUtilLib.dll." }, new string[0] },
        { ".NET utility folder without the utilities", (ws, t) => t.DotNetUtilPath = ws.Files,
            new[] { "The .NET utility folder '{files}' must exist and hold RegAsm.exe and InstallUtilLib.dll." }, new string[0] },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void BadSettingFailsTheTaskWithItsMessage(string name, Action<Workspace, MinoNex> arrange, string[] errors, string[] warnings)
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        arrange(ws, task);

        // The row's name is passed as the assertion message, so a failing row can be identified.
        Assert.False(task.Execute(), name);
        // {files} and {project} in the expected messages stand for this workspace's paths.
        Func<string, string> expand = m => m.Replace("{files}", ws.Files).Replace("{project}", ws.ProjectFile);
        // Assert.Equal compares the sequences element by element, so an extra, missing or
        // reordered message fails the row.
        Assert.Equal(errors.Select(expand), ws.Log.Errors);
        Assert.Equal(warnings.Select(expand), ws.Log.Warnings);
    }

    [Fact]
    public void RepeatedDefinesAndOverridesWarnAndTheLaterValueWins()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        task.PreprocessorDefines = new[] { Workspace.Item("1", ("Token", "V")), Workspace.Item("2", ("Token", "V")) };
        task.PropertyOverrides = new[] { Workspace.Item("A", ("Property", "P")), Workspace.Item("B", ("Property", "P")) };

        // Duplicates only warn, so the task still succeeds.
        Assert.True(task.Execute());
        Assert.Equal(new[]
        {
            "Preprocessor define 'V' is given more than once; '2' replaces the earlier value.",
            "Property override 'P' is given more than once; 'B' replaces the earlier value.",
        }, ws.Log.Warnings);
        string package = Workspace.Package(task);
        Assert.Contains("PreprocessorDefine=V=2\n", package);
        Assert.Contains("PropertyOverride=P=B\n", package);
        // The earlier value is not sent at all; only the last value for each token or property
        // reaches the package.
        Assert.DoesNotContain("V=1", package);
    }

    [Fact]
    public void EmptyBuildTypeMeansCompleteAndUnsetFlagsStayWithTheRelease()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        task.Build = "";

        Assert.True(task.Execute());
        string package = Workspace.Package(task);
        // An empty build type reaches the engine as Complete.
        Assert.Contains("Build=Complete\n", package);
        Assert.DoesNotContain("BuildCompressed", package);
        // The task never set these two flags, so the package has no line for them.
        Assert.DoesNotContain("BuildSetupExe", package);
    }

    [Fact]
    public void OutDirInPathVariableFormPassesAndTheEngineResolvesIt()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        // An OutDir in path variable form is not checked as a folder. The engine resolves <Out>
        // through the Out variable, so the disk image path starts at ws.Out\release.
        task.OutDir = "<Out>\\release";
        task.PathVariables = new[] { Workspace.PathVariable("Files", ws.Files), Workspace.PathVariable("Out", ws.Out) };

        Assert.True(task.Execute());
        Assert.Equal(Path.Combine(ws.Out, "release", "Default", "Release1", "DiskImages", "DISK1"), task.Disk1Folder);
    }
}

/// <summary>
/// Finding and creating the engine: the given folder, PATH in order, none, and a module that
/// cannot be loaded. PATH is the process's, so these run one after another in this class.
/// </summary>
public class EngineDiscoveryTests
{
    [Fact]
    public void WithoutMinoNexPathTheFirstPathFolderHoldingTheEngineIsKept()
    {
        using var ws = new Workspace();
        // PATH is set, in order, to a folder without the engine, an empty entry, a copy of the
        // engine, and then the original engine folder.
        string empty = Directory.CreateDirectory(Path.Combine(ws.Root, "empty")).FullName;
        string copy = Directory.CreateDirectory(Path.Combine(ws.Root, "engine")).FullName;
        File.Copy(Path.Combine(Workspace.EngineDir, "IsWiBuild.dll"), Path.Combine(copy, "IsWiBuild.dll"));
        var task = ws.NewTask();
        // With MinoNexPath unset, the task searches the folders on PATH.
        task.MinoNexPath = null;

        Assert.True(WithPath(string.Join(Path.PathSeparator, empty, "", copy, Workspace.EngineDir), task.Execute));
        // The first PATH folder that holds the engine becomes MinoNexPath, and the search stops
        // there, so the later original folder is never even logged.
        Assert.Equal(copy, task.MinoNexPath);
        Assert.True(ws.Log.Noted($"Looking for IsWiBuild.dll in '{empty}'."));
        Assert.False(ws.Log.Noted($"Looking for IsWiBuild.dll in '{Workspace.EngineDir}'."));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NoEngineFoundIsErrorOneHundredOneAndNothingIsBuilt(bool given)
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        // Both rows fail in the same way: Files holds no engine, and it is also the only folder on
        // PATH.
        task.MinoNexPath = given ? ws.Files : null;

        Assert.False(WithPath(ws.Files, task.Execute));
        Assert.Equal(new[] { $"The MinoNex build engine (IsWiBuild.dll) was not found: MinoNexPath is '{task.MinoNexPath}', and neither the registry's install location nor any folder on PATH holds it." }, ws.Log.Errors);
        // The output folder stays empty because the engine never ran.
        Assert.Empty(Directory.GetFileSystemEntries(ws.Out));
    }

    [Fact]
    public void AnEngineThatCannotBeLoadedIsReportedWithItsHResult()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        task.MinoNexPath = ws.Files;
        // A file with the engine's name that is not a library is found, but creating the engine
        // from it fails, and the HRESULT appears in the error.
        File.WriteAllText(Path.Combine(ws.Files, "IsWiBuild.dll"), "not a library");

        Assert.False(task.Execute());
        Assert.Equal(new[] { $"The MinoNex build engine could not be created from '{ws.Files}' (HRESULT 0x8007007E)." }, ws.Log.Errors);
        Assert.True(ws.Log.Noted("MinoNex finished with 1 error(s) and 0 warning(s)."));
    }

    /// <summary>
    /// Each row makes creation fail at a different step: a module that is not in the folder, a
    /// module in the "lib" folder, and a class ID other than IBuild.CLSID. Each row expects its own
    /// HRESULT.
    /// </summary>
    [Theory]
    [InlineData("engine", "Missing.dll", "b2115f4c-a6d3-425a-b2c6-b06d122ac8b0", unchecked((int)0x8007007E))]
    [InlineData("lib", "libwinapi.so", "b2115f4c-a6d3-425a-b2c6-b06d122ac8b0", unchecked((int)0x8007007F))]
    [InlineData("engine", "IsWiBuild.dll", "00000000-0000-0000-0000-000000000001", unchecked((int)0x80040111))]
    public unsafe void CreateInstanceReturnsTheHResultOfTheStepThatFailed(string folder, string module, string clsid, int expected)
    {
        // The base path is a sibling of EngineDir, reached through "..".
        using var creator = new IsCoCreator(Path.Combine(Workspace.EngineDir, "..", folder));
        Guid rclsid = new Guid(clsid);
        Guid iid = new Guid("00000000-0000-0000-c000-000000000046");
        // The output starts non-null, so the final assert proves that CreateInstance sets it to
        // null on failure.
        void* result = (void*)1;

        Assert.Equal(expected, creator.CreateInstance(module, (_GUID*)&rclsid, (_GUID*)&iid, &result));
        Assert.True(result == null);
    }

    static bool WithPath(string path, Func<bool> run)
    {
        // The caller's PATH is saved and restored in finally, even if run throws.
        string saved = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", path);
        try
        {
            return run();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", saved);
        }
    }
}

/// <summary>
/// What the engine gets back from the callbacks: output groups, path variables and the log.
/// </summary>
public class CallbackTests
{
    [Fact]
    public void AnUnknownProjectIsAnError()
    {
        // No OutputGroups item names project Nobody, so the engine's request for it is an error
        // and fails the task.
        using var ws = new Workspace("Output=Nobody;Primary output");
        var task = ws.NewTask();

        Assert.False(task.Execute());
        Assert.Contains("The output groups name no project 'Nobody' (its group 'Primary output' was asked for).", ws.Log.Errors);
    }

    [Theory]
    [InlineData("Documentation")]
    [InlineData("")]
    public void AnUnknownGroupOrARedirectOnlyProjectGivesNoFiles(string stagedGroup)
    {
        using var ws = new Workspace("Output=Lib;Primary output");
        var task = ws.NewTask();
        // With "Documentation", Lib is staged but under another group. With "", Lib counts as
        // staged without OutputGroup metadata (redirection only), which adds the single warning
        // checked below.
        task.OutputGroups = new[] { Workspace.Item(ws.MakeFile("Lib.dll"), ("Name", "Lib"), ("OutputGroup", stagedGroup)) };

        Assert.True(task.Execute());
        Assert.True(ws.Log.Noted("Project 'Lib' has no output group 'Primary output'; no files are included from it."));
        Assert.False(File.Exists(Path.Combine(task.Disk1Folder, "Lib.dll")));
        Assert.Equal(stagedGroup == "" ? 1 : 0, ws.Log.Warnings.Count);
    }

    [Theory]
    [InlineData(true, "final.dll")]
    [InlineData(false, "full.dll")]
    public void FinalOutputPathIsTakenOnlyWhenThatFileExists(bool finalExists, string taken)
    {
        using var ws = new Workspace("Output=Lib;Primary output");
        var task = ws.NewTask();
        // When finalExists is false, final is only a path, and no file is created there.
        string final = finalExists ? ws.MakeFile("final.dll") : Path.Combine(ws.Root, "final.dll");
        // The item's own file, full.dll, is used unless the FinalOutputPath file exists.
        task.OutputGroups = new[] { Workspace.Item(ws.MakeFile("full.dll"), ("Name", "Lib"), ("OutputGroup", "Primary output"), ("FinalOutputPath", final)) };

        Assert.True(task.Execute());
        Assert.Equal(new[] { taken }, Directory.GetFiles(task.Disk1Folder, "*.dll").Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("<Files>", "files")]
    [InlineData("Files", "files")]
    [InlineData("", "Files,Other")]
    [InlineData("Unknown", null)]
    public void GetPathVariableAnswersByName(string name, string expected)
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        // The answers are read after Execute. Both "<Files>" and "Files" resolve to the folder, an
        // empty name gives the names joined by commas in the order given, and an unknown name
        // gives null.
        task.PathVariables = new[] { Workspace.PathVariable("Files", ws.Files), Workspace.PathVariable("Other", ws.Out) };
        Assert.True(task.Execute());

        // "files" stands for ws.Files, because InlineData cannot hold the workspace's path.
        Assert.Equal(expected == "files" ? ws.Files : expected, task.GetPathVariable(name));
    }

    [Theory]
    [InlineData(false, MessageImportance.Low)]
    [InlineData(true, MessageImportance.Normal)]
    public void EngineStatusIsLowImportanceUnlessVerbose(bool verbose, MessageImportance importance)
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        task.MinoNexVerboseOutput = verbose;

        Assert.True(task.Execute());
        // Verbose output raises the engine's status messages from Low to Normal importance.
        Assert.Equal(importance, ws.Log.ImportanceOf("Copied " + Path.Combine(ws.Files, "readme.txt")));
    }

    [Fact]
    public void AnEngineErrorFailsTheTaskAndCountsInTheTotals()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        // Release "Missing" is not defined in the project. The engine logs its own error, then the
        // task adds the failed HRESULT, and both count in the totals.
        task.ReleaseConfiguration = "Missing";

        Assert.False(task.Execute());
        Assert.Equal(new[]
        {
            $"Release 'Missing' is not defined in '{ws.ProjectFile}'",
            "The MinoNex build engine failed (HRESULT 0x80004005).",
        }, ws.Log.Errors);
        Assert.True(ws.Log.Noted("MinoNex finished with 2 error(s) and 0 warning(s)."));
        // No output properties are set after a failed build.
        Assert.Null(task.Disk1Folder);
    }
}
