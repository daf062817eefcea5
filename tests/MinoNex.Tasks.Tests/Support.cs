/*
 * Lets tests run the MinoNex task without a real MSBuild host. RecordingEngine acts as the task's
 * IBuildEngine: it keeps logged errors and warnings as message text and keeps messages as whole
 * event args, so tests can also check importance. Workspace makes its own temporary folder with a
 * project file, a files folder holding readme.txt and an output folder. NewTask then wires a task
 * to that folder, to the recording engine and to the engine folder found near the test binaries.
 * Disposing the workspace deletes the whole folder tree.
 */
using System.Collections;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace MinoNex.Tasks.Tests;

/// <summary>
/// The build engine MSBuild would give the task; it records what the task logs.
/// </summary>
public sealed class RecordingEngine : IBuildEngine
{
    /// <summary>
    /// Errors and warnings keep only the message text, so tests compare plain strings.
    /// </summary>
    public readonly List<string> Errors = new();
    public readonly List<string> Warnings = new();
    public readonly List<BuildMessageEventArgs> Messages = new();

    public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e.Message);
    public void LogWarningEvent(BuildWarningEventArgs e) => Warnings.Add(e.Message);
    public void LogMessageEvent(BuildMessageEventArgs e) => Messages.Add(e);
    public void LogCustomEvent(CustomBuildEventArgs e) { }
    /// <summary>
    /// Throws, so a task that tries to build another project fails the test at once.
    /// </summary>
    public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs) => throw new NotSupportedException();
    public bool ContinueOnError => false;
    public int LineNumberOfTaskNode => 0;
    public int ColumnNumberOfTaskNode => 0;
    public string ProjectFileOfTaskNode => "test.proj";

    /// <summary>
    /// Matches the first message with exactly this text. Returns null when none was logged, so a
    /// test can tell a missing message from a low-importance one.
    /// </summary>
    public MessageImportance? ImportanceOf(string text) => Messages.FirstOrDefault(m => m.Message == text)?.Importance;
    public bool Noted(string text) => Messages.Any(m => m.Message == text);
}

/// <summary>
/// A folder with a project file for the engine stand-in, a files folder that the path variable
/// Files points at, and an output folder; NewTask sets the task up as a project would.
/// </summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// Resolved once per test run; if the engine is not found, the type initializer throws and
    /// every use of Workspace fails.
    /// </summary>
    public static readonly string EngineDir = FindEngine();

    /// <summary>
    /// Each workspace gets a fresh unique temp folder, so tests never share files.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("minonex-").FullName;
    public readonly RecordingEngine Log = new();
    public string ProjectFile => Path.Combine(Root, "Test.ism");
    public string Files => Path.Combine(Root, "files");
    public string Out => Path.Combine(Root, "out");

    public Workspace(params string[] projectLines)
    {
        Directory.CreateDirectory(Files);
        Directory.CreateDirectory(Out);
        System.IO.File.WriteAllText(Path.Combine(Files, "readme.txt"), "readme");
        // The six fixed lines come first and the caller's lines follow them. File names readme.txt
        // through the Files path variable that NewTask supplies.
        System.IO.File.WriteAllLines(ProjectFile, new[]
        {
            "Product=Test App", "Comments=Test comments", "ProductConfiguration=Default",
            "Release=Release1", "Patch=Hotfix1", "File=<Files>\\readme.txt",
        }.Concat(projectLines));
    }

    /// <summary>
    /// The configuration names match the ProductConfiguration and Release lines written to the
    /// project file.
    /// </summary>
    public MinoNex NewTask() => new MinoNex
    {
        BuildEngine = Log,
        Project = ProjectFile,
        ProductConfiguration = "Default",
        ReleaseConfiguration = "Release1",
        OutDir = Out,
        MinoNexPath = EngineDir,
        PathVariables = new ITaskItem[] { PathVariable("Files", Files) },
    };

    public string MakeFile(string name, string text = "x")
    {
        string path = Path.Combine(Root, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The item spec is the folder and the variable name goes in PathVariable metadata, e.g. Files
    /// with Root/files.
    /// </summary>
    public static ITaskItem PathVariable(string name, string folder) => Item(folder, ("PathVariable", name));

    public static ITaskItem Item(string spec, params (string Name, string Value)[] metadata)
    {
        var item = new TaskItem(spec);
        foreach (var (name, value) in metadata)
            item.SetMetadata(name, value);
        return item;
    }

    /// <summary>
    /// Reads whatever file the task reports as its package, so call it only after the task has run.
    /// </summary>
    public static string Package(MinoNex task) => System.IO.File.ReadAllText(task.MSIPackageFileName);

    public void Dispose() => Directory.Delete(Root, true);

    static string FindEngine()
    {
        // Walks from the test binary folder up to the filesystem root and takes the first folder
        // that has the engine DLL.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string engine = Path.Combine(dir.FullName, "stubs", "out", "engine");
            if (System.IO.File.Exists(Path.Combine(engine, "IsWiBuild.dll")))
                return engine;
        }
        throw new InvalidOperationException("stubs/out/engine/IsWiBuild.dll is missing: run stubs/build.sh first.");
    }
}
