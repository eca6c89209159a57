/*
 * Checks PlantEasilyFixPlugin against the stub PlantEasily types by reading console output, the
 * config file and the stub statics. Each test first clears all state that outlives a test: Harmony
 * patches, the plug-in's static fields, GhostGrid and PlacementState, and the config file. It then
 * starts the plug-in by reflection, optionally with config text, and calls the patched methods.
 * The diagnosis tests instead hand one patch step a type that lacks a needed member, then run
 * PatchWhenReady to check that this patch is given up once while the other still applies.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Advize_PlantEasily;
using BepInEx.Logging;
using HarmonyLib;
using PlantEasilyFix;
using Xunit;

// The plug-in's state is static and Harmony's patches last for the process: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    /// <summary>
    /// With Public added, these flags also reach the public static fields that the constructor
    /// resets.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// This is built the way the stub's BaseUnityPlugin builds its path from the GUID, so tests can
    /// write settings before Start and read back what Bind saved.
    /// </summary>
    private static readonly string ConfigPath =
        Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", PlantEasilyFixPlugin.Guid + ".cfg");
    /// <summary>
    /// The stub logger writes to the console, so redirecting Console.Out here captures every log
    /// line; Dispose puts the saved writer back.
    /// </summary>
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public PluginTests()
    {
        // Patches last for the whole process, so those left by an earlier test are removed here;
        // otherwise BuildGrid would be bumped once more for each earlier patch.
        new Harmony(PlantEasilyFixPlugin.Guid).UnpatchAll(PlantEasilyFixPlugin.Guid);
        // Each non-const static field is reset to its type's default (0 or false for value types,
        // null otherwise); const fields such as Guid are skipped because they cannot be set.
        foreach (FieldInfo f in typeof(PlantEasilyFixPlugin).GetFields(Private | BindingFlags.Public))
            if (f.IsStatic && !f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        GhostGrid._gridVersion = 0;
        PlacementState.LastSelectedPlantName = null;
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // With no file present, Bind finds no keys, uses the defaults and writes them back, which
        // the first test reads.
        File.Delete(ConfigPath);
        Console.SetOut(_log);
    }

    public void Dispose() => Console.SetOut(_console);

    // Creates the plug-in and sends it Awake, as the loader and Unity do.
    private static void Start(string config = null)
    {
        // The file must exist before the plug-in is constructed, because the stub ConfigFile reads
        // it only in its constructor.
        if (config != null) File.WriteAllText(ConfigPath, config);
        typeof(PlantEasilyFixPlugin).GetMethod("Awake", Private).Invoke(new PlantEasilyFixPlugin(), null);
    }

    /// <summary>
    /// Escape makes characters like [ and . match literally.
    /// </summary>
    private int Count(string text) => Regex.Matches(_log.ToString(), Regex.Escape(text)).Count;

    [Fact]
    public void Start_WritesDefaultSettingsAndPatchesBothMethods()
    {
        Start();
        GhostGrid.BuildGrid();

        // 2 comes from the stub's own increment plus the one extra increment added by the patch.
        Assert.Equal(2, GhostGrid._gridVersion);
        Assert.DoesNotContain("[修复", _log.ToString());
        string cfg = File.ReadAllText(ConfigPath);
        Assert.Contains("[General]", cfg);
        Assert.Contains("## Enable this fix.", cfg);
        Assert.Contains("Enabled = true", cfg);
        Assert.Contains("VerboseLog = false", cfg);
        Assert.Contains("[Replant]", cfg);
        Assert.Contains("SameCropReplant = true", cfg);
        Assert.Equal(1, Count("补丁 1/2 已生效"));
        Assert.Equal(1, Count("补丁 2/2 已生效"));
        Assert.DoesNotContain("补丁挂载结果", _log.ToString());
    }

    [Fact]
    public void SwitchedOff_PatchesNothing()
    {
        // Only Enabled is given; every other key falls back to its default.
        Start("[General]\nEnabled = false\n");
        GhostGrid.BuildGrid();
        PlacementState.SetReferences("Carrot");

        Assert.Contains("已在配置中禁用，补丁未挂载。", _log.ToString());
        Assert.False(Harmony.HasAnyPatches(PlantEasilyFixPlugin.Guid));
        // With nothing patched, both stub methods behave unchanged.
        Assert.Equal(1, GhostGrid._gridVersion);
        Assert.Equal("Carrot", PlacementState.LastSelectedPlantName);
    }

    [Fact]
    public void OverlapFix_BumpsGridVersionOnceMoreAndLogsItWhenVerbose()
    {
        Start("[General]\nVerboseLog = true\n");
        GhostGrid._gridVersion = 7;
        GhostGrid.BuildGrid();
        GhostGrid.BuildGrid();

        // Worked example from 7: the first call goes 7 → 8 in the stub and 8 → 9 in the patch; the
        // second goes 9 → 10 → 11, which matches the two logged lines, numbered per call.
        Assert.Equal(11, GhostGrid._gridVersion);
        Assert.Contains("[修复 1] BuildGrid → _gridVersion 8 → 9", _log.ToString());
        Assert.Contains("[修复 2] BuildGrid → _gridVersion 10 → 11", _log.ToString());
    }

    [Fact]
    public void SameCropReplant_ClearsTheNameUntilSwitchedOffWhileRunning()
    {
        Start();
        PlacementState.SetReferences("Carrot");
        Assert.Null(PlacementState.LastSelectedPlantName);
        PlacementState.SetReferences("Turnip");
        Assert.Null(PlacementState.LastSelectedPlantName);
        // VerboseLog is off, so only the first interception is logged and no per-call correction
        // lines appear.
        Assert.Equal(1, Count("首次拦截成功：LastSelectedPlantName「Carrot」"));
        Assert.Equal(0, Count("[补种修正"));

        PlantEasilyFixPlugin.SameCropReplant.Value = false;
        PlacementState.SetReferences("Turnip");
        Assert.Equal("Turnip", PlacementState.LastSelectedPlantName);
        Assert.Contains("SameCropReplant = false", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void SameCropReplant_DoesNotCountANameThatIsAlreadyNull()
    {
        Start("[General]\nVerboseLog = true\n");
        PlacementState.SetReferences(null);
        PlacementState.SetReferences("Carrot");
        PlacementState.SetReferences(null);
        PlacementState.SetReferences("Turnip");

        Assert.Equal(1, Count("首次拦截成功：LastSelectedPlantName「Carrot」"));
        // Turnip is numbered 2 because only the non-null Carrot was counted before it; the two
        // null calls are not counted.
        Assert.Equal(1, Count("[补种修正 2] LastSelectedPlantName「Turnip」"));
    }

    /// <summary>
    /// Lacks BuildGrid, so the grid patch step finds no target.
    /// </summary>
    private class GridWithoutBuildGrid
    {
        public static int _gridVersion = 0;
    }

    /// <summary>
    /// Lacks LastSelectedPlantName, so the replant patch step finds no field.
    /// </summary>
    private class StateWithoutLastSelectedPlantName
    {
        public static void SetReferences(string plantName) { }
    }

    // Hands the type to the plug-in's own patch step, then polls as the plug-in does at its start.
    private void GiveUp(string patchStep, Type type)
    {
        var plugin = new PlantEasilyFixPlugin();
        // Awake is not run here, so the logger and _harmony that it would set are filled in by
        // hand.
        PlantEasilyFixPlugin.L = new ManualLogSource("PlantEasily Fix");
        typeof(PlantEasilyFixPlugin).GetField("_harmony", Private).SetValue(plugin, new Harmony(PlantEasilyFixPlugin.Guid));
        typeof(PlantEasilyFixPlugin).GetMethod(patchStep, Private).Invoke(plugin, new object[] { type });
        // The stub StartCoroutine runs the routine to its end before returning, so all polling has
        // finished before the asserts run.
        plugin.StartCoroutine((System.Collections.IEnumerator)typeof(PlantEasilyFixPlugin).GetMethod("PatchWhenReady", Private).Invoke(plugin, null));
    }

    [Fact]
    public void Diagnosis_GridWithoutBuildGridIsGivenUpOnceWhileReplantApplies()
    {
        GiveUp("PatchGrid", typeof(GridWithoutBuildGrid));

        // The missing member is reported only once, even though PatchWhenReady polls.
        Assert.Equal(1, Count("找不到 GhostGrid.BuildGrid"));
        Assert.Equal(1, Count("补丁 2/2 已生效"));
        Assert.Contains("补丁挂载结果：重叠种植=未生效、按作物补种=已生效", _log.ToString());
        PlacementState.SetReferences("Carrot");
        Assert.Null(PlacementState.LastSelectedPlantName);
    }

    [Fact]
    public void Diagnosis_StateWithoutLastSelectedPlantNameIsGivenUpOnceWhileGridApplies()
    {
        GiveUp("PatchReplant", typeof(StateWithoutLastSelectedPlantName));

        Assert.Equal(1, Count("找不到 PlacementState.LastSelectedPlantName"));
        Assert.Equal(1, Count("补丁 1/2 已生效"));
        Assert.Contains("补丁挂载结果：重叠种植=已生效、按作物补种=未生效", _log.ToString());
        GhostGrid.BuildGrid();
        // The grid patch still adds its extra increment, while the replant step has been given up.
        Assert.Equal(2, GhostGrid._gridVersion);
    }
}
