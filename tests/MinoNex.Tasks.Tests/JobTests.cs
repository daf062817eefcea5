/*
 * Each test builds a MinoNex task through a Workspace with NewTask, sometimes changes its
 * settings, runs Execute and then checks the logged errors, warnings and messages, the output
 * properties read back from the engine, and the files written under the workspace's output folder.
 * Settings are checked by searching the package's text for whole "Key=Value" lines. One test shows
 * that Dispose lets the garbage collector reclaim the task. The last test creates engine objects
 * directly through a subclass of IsCoCreator and counts the modules it holds.
 */
using System.Runtime.CompilerServices;
using IsCoCreate;

namespace MinoNex.Tasks.Tests;

/// <summary>
/// One test for each job of the task, run as MSBuild runs it, with the engine stand-in.
/// </summary>
public class JobTests
{
    [Fact]
    public void BuildsAReleaseAndFreesItsSinkOnDispose()
    {
        using var ws = new Workspace();
        // The build runs in a separate method so that no local in this frame keeps the task
        // reachable; after it returns, only the WeakReference refers to the task.
        WeakReference task = BuildAndDispose(ws);

        // The disk image folder is OutDir, then the product configuration "Default", then the
        // release name, then DiskImages\DISK1.
        string disk1 = Path.Combine(ws.Out, "Default", "Release1", "DiskImages", "DISK1");
        Assert.Empty(ws.Log.Errors);
        Assert.True(ws.Log.Noted("MinoNex Professional edition build."));
        // The closing summary counts errors and warnings; a clean build reports zero of each.
        Assert.True(ws.Log.Noted("MinoNex finished with 0 error(s) and 0 warning(s)."));
        Assert.Equal("readme", File.ReadAllText(Path.Combine(disk1, "readme.txt")));
        string package = File.ReadAllText(Path.Combine(disk1, "Test App.msi"));
        // Every expected line ends with "\n", so the match covers the whole value and not a
        // prefix: "ReleaseConfiguration=Release1\n" would not match a line for "Release10".
        Assert.Contains("Project=" + ws.ProjectFile + "\n", package);
        Assert.Contains("ReleaseConfiguration=Release1\n", package);

        // Dispose released the GCHandle that kept the task alive for the engine's callbacks.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(task.IsAlive);
    }

    /// <summary>
    /// NoInlining keeps the task local confined to this frame. If the method were inlined, the JIT
    /// could extend the task's lifetime into the caller, and the IsAlive check could fail for that
    /// reason alone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static WeakReference BuildAndDispose(Workspace ws)
    {
        var task = ws.NewTask();
        Assert.True(task.Execute());
        // These three properties are read back from the engine after the build, and the package
        // file name lies inside Disk1Folder.
        Assert.Equal(Path.Combine(ws.Out, "Default", "Release1", "DiskImages", "DISK1"), task.Disk1Folder);
        Assert.Equal(Path.Combine(task.Disk1Folder, "Test App.msi"), task.MSIPackageFileName);
        Assert.Equal("Test comments", task.SummaryInfoComments);
        task.Dispose();
        // The second Dispose must not throw, or the test fails here.
        task.Dispose();
        return new WeakReference(task);
    }

    [Fact]
    public void BuildsAPatchConfiguration()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        // ReleaseConfiguration is cleared because exactly one of ReleaseConfiguration and
        // PatchConfiguration may be set; see the validation error in
        // ReportsEveryBadSettingAtOnceAndDoesNotBuild.
        task.ReleaseConfiguration = null;
        task.PatchConfiguration = "Hotfix1";

        Assert.True(task.Execute());
        // A patch configuration produces an .msp package under the patch's own folder in place of
        // the release's .msi.
        Assert.Equal(Path.Combine(ws.Out, "Default", "Hotfix1", "DiskImages", "DISK1", "Test App.msp"), task.MSIPackageFileName);
        Assert.Contains("PatchConfiguration=Hotfix1\n", Workspace.Package(task));
    }

    [Fact]
    public void AcceptsTheGivenEngineFolder()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();

        Assert.True(task.Execute());
        // The folder that NewTask supplies is searched first, and the search ends there.
        Assert.True(ws.Log.Noted($"Looking for IsWiBuild.dll in '{Workspace.EngineDir}'."));
        Assert.True(ws.Log.Noted("Found IsWiBuild.dll."));
    }

    [Fact]
    public void ReportsEveryBadSettingAtOnceAndDoesNotBuild()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        task.Project = Path.Combine(ws.Root, "missing.ism");
        task.PatchConfiguration = "Hotfix1";
        // Only "Flag A" is reported, because "FlagB" has no space.
        task.ReleaseFlags = new[] { "Flag A", "FlagB" };
        task.PathVariables = new[] { Workspace.PathVariable("Files", ws.Files), Workspace.PathVariable("Files", ws.Out) };
        task.Build = "Everything";

        // Validation does not stop at the first bad setting. All four errors come in this order:
        // project, configuration choice, flags, build type. The repeated path variable only warns,
        // and the later folder replaces the earlier one.
        Assert.False(task.Execute());
        Assert.Equal(new[]
        {
            $"The project file '{task.Project}' does not exist.",
            "Give exactly one of ReleaseConfiguration and PatchConfiguration.",
            "The release flag 'Flag A' contains a space.",
            "'Everything' is not a build type: use Complete, Compile, Tables, FilesAndTables or UpgradeOnly.",
        }, ws.Log.Errors);
        Assert.Equal(new[] { $"Path variable 'Files' is given more than once; '{ws.Out}' replaces the earlier folder." }, ws.Log.Warnings);
        Assert.Null(task.Disk1Folder);
        // The output folder stays empty, which shows that the engine never ran.
        Assert.Empty(Directory.GetFileSystemEntries(ws.Out));
    }

    [Fact]
    public void EngineEventsReachTheLog()
    {
        // The line given to Workspace names a file under <Unknown>, a path variable that the task
        // does not define. The engine warns and leaves the file out, and the build still succeeds.
        using var ws = new Workspace("File=<Unknown>\\gone.txt");
        var task = ws.NewTask();

        Assert.True(task.Execute());
        Assert.Equal(new[] { "Path variable <Unknown> is not defined; '<Unknown>\\gone.txt' is left out" }, ws.Log.Warnings);
        Assert.NotNull(ws.Log.ImportanceOf("Copied " + Path.Combine(ws.Files, "readme.txt")));
        Assert.True(ws.Log.Noted("MinoNex finished with 0 error(s) and 1 warning(s)."));
    }

    [Fact]
    public void ProjectOutputsReachTheRelease()
    {
        // The engine asks for project Lib's group "Primary output". The item's Name and
        // OutputGroup metadata answer that request, so Lib.dll is copied into DISK1 and appears as
        // a File line.
        using var ws = new Workspace("Output=Lib;Primary output");
        var task = ws.NewTask();
        string dll = ws.MakeFile("Lib.dll", "library");
        task.OutputGroups = new[] { Workspace.Item(dll, ("Name", "Lib"), ("OutputGroup", "Primary output")) };

        Assert.True(task.Execute());
        Assert.True(ws.Log.Noted("Project 'Lib' supplies files for output group 'Primary output'."));
        Assert.Equal("library", File.ReadAllText(Path.Combine(task.Disk1Folder, "Lib.dll")));
        Assert.Contains("File=Lib.dll\n", Workspace.Package(task));
    }

    [Fact]
    public void PathVariablesReachTheEngine()
    {
        using var ws = new Workspace("File=<Other>\\other.txt");
        var task = ws.NewTask();
        string other = Directory.CreateDirectory(Path.Combine(ws.Root, "other")).FullName;
        File.WriteAllText(Path.Combine(other, "other.txt"), "other");
        // Files is given again because setting PathVariables replaces the task's default list. The
        // package lists the variable names in the order given.
        task.PathVariables = new[] { Workspace.PathVariable("Files", ws.Files), Workspace.PathVariable("Other", other) };

        Assert.True(task.Execute());
        Assert.Equal("other", File.ReadAllText(Path.Combine(task.Disk1Folder, "other.txt")));
        Assert.Contains("PathVariables=Files,Other\n", Workspace.Package(task));
    }

    [Fact]
    public void EveryOtherSettingReachesTheEngine()
    {
        using var ws = new Workspace();
        var task = ws.NewTask();
        string util = Directory.CreateDirectory(Path.Combine(ws.Root, "util")).FullName;
        // Empty files are enough here; validation needs the two utilities to exist in
        // DotNetUtilPath.
        File.WriteAllText(Path.Combine(util, "RegAsm.exe"), "");
        File.WriteAllText(Path.Combine(util, "InstallUtilLib.dll"), "");
        string modules = Directory.CreateDirectory(Path.Combine(ws.Root, "modules")).FullName;
        task.BuildName = "Nightly";
        task.ReleaseFlags = new[] { "A", "B" };
        task.MergeModulePath = new[] { modules };
        task.PrerequisitePath = new[] { "/prerequisites" };
        task.PreprocessorDefines = new[] { Workspace.Item("1.2", ("Token", "Version")) };
        task.PropertyOverrides = new[] { Workspace.Item("Acme", ("Property", "Manufacturer")) };
        task.Build = "Tables";
        task.BuildCompressed = false;
        task.BuildSetupExe = true;
        task.RunMsiValidator = new[] { Workspace.Item(ws.MakeFile("validator.cub")) };
        task.MsiVersion = "5.0";
        task.DotNetFrameworkVersion = "4.8";
        task.DotNetUtilPath = util;
        task.ProductVersion = "1.2.3";
        task.RunUpgradeValidation = false;
        task.StopOnFirstError = true;
        task.DigitalCertificatePassword = "secret";

        Assert.True(task.Execute());
        string package = Workspace.Package(task);
        foreach (string line in new[]
        {
            "ProductConfiguration=Default", "BuildName=Nightly", "OutDir=" + ws.Out, "ReleaseFlags=A;B",
            "MergeModulePath=" + modules, "PrerequisitePath=/prerequisites", "PreprocessorDefine=Version=1.2",
            "PropertyOverride=Manufacturer=Acme", "Build=Tables", "BuildCompressed=false", "BuildSetupExe=true",
            "RunMsiValidator=" + Path.Combine(ws.Root, "validator.cub"), "MsiVersion=5.0", "DotNetFrameworkVersion=4.8",
            "RegAsm=" + Path.Combine(util, "RegAsm.exe"), "InstallUtilLib=" + Path.Combine(util, "InstallUtilLib.dll"),
            "ProductVersion=1.2.3", "RunUpgradeValidation=false", "StopOnFirstError=true", "DigitalCertificatePassword=(given)",
        })
            Assert.Contains(line + "\n", package);
        // The password reaches the engine, but the package records only "(given)", and this line
        // checks that the actual text never appears.
        Assert.DoesNotContain("secret", package);
        // BuildName takes the place of the release name in the disk image path.
        Assert.Equal(Path.Combine(ws.Out, "Default", "Nightly", "DiskImages", "DISK1"), task.Disk1Folder);
    }

    [Fact]
    public unsafe void CreatesEngineObjectsFromTheBaseFolderAndFreesTheModules()
    {
        var creator = new ModuleCount(Workspace.EngineDir);
        // These equal IBuild.CLSID and IUnknown.IID.
        Guid clsid = new Guid("b2115f4c-a6d3-425a-b2c6-b06d122ac8b0");
        Guid iid = new Guid("00000000-0000-0000-c000-000000000046");
        // The object is created twice. The count stays at 1, so the second creation reuses the
        // module that is already loaded.
        for (int i = 0; i < 2; i++)
        {
            void* build;
            Assert.Equal(0, creator.CreateInstance("IsWiBuild.dll", (_GUID*)&clsid, (_GUID*)&iid, &build));
            // IUnknown::Release, the third vtable entry: the only reference goes.
            Assert.Equal(0u, ((delegate* unmanaged<void*, uint>)(*(void***)build)[2])(build));
            Assert.Equal(1, creator.Count);
        }

        creator.Dispose();
        // Disposing the creator frees every module it loaded.
        Assert.Equal(0, creator.Count);
    }

    /// <summary>
    /// The subclass exists only to expose how many entries the base class's m_dModules holds.
    /// </summary>
    sealed class ModuleCount : IsCoCreator
    {
        public ModuleCount(string basePath) : base(basePath) { }
        public int Count => m_dModules.Count;
    }
}
