using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ErenTitanShifter.Tests;

/// <summary>
/// The example host (the loader, the game and the player around the mod) run on a script of actions,
/// in its own process and its own UserData folder. Run plays a whole script; Start/Do/End play one
/// step at a time, so a test can change files between steps.
/// </summary>
public sealed class ExampleRun
{
    private Process _process;
    private readonly StringBuilder _output = new StringBuilder();

    public ExampleRun(string wearing = null) : this(NewRoot(), wearing, AppContext.BaseDirectory) { }

    private ExampleRun(string root, string wearing, string bin)
    {
        Root = root;
        Directory.CreateDirectory(UserData);
        Wearing = wearing;
        Bin = bin;
    }

    private static string NewRoot() => Path.Combine(Path.GetTempPath(), "ets-" + Guid.NewGuid().ToString("N"));

    /// <summary>The folder the example runs from, with the mods beside it.</summary>
    public string Bin { get; }

    /// <summary>A later run on the same UserData folder, as after quitting the game.</summary>
    public ExampleRun Restart() => new ExampleRun(Root, Wearing, Bin);

    /// <summary>A run from a copy of the example's folder that lacks one mod's assembly.</summary>
    public static ExampleRun Without(string assembly)
    {
        string root = NewRoot();
        string bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) != assembly))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        return new ExampleRun(root, null, bin);
    }

    public string Root { get; }
    public string Wearing { get; }
    public string UserData => Path.Combine(Root, "UserData");
    public string Sfx => Directory.CreateDirectory(Path.Combine(UserData, "ErenTitanShifter", "SFX")).FullName;
    public string Vfx => Directory.CreateDirectory(Path.Combine(UserData, "ErenTitanShifter", "VFX")).FullName;
    public string Cfg => File.ReadAllText(Path.Combine(UserData, "MelonPreferences.cfg"));
    public string Output => _output.ToString();

    public static ExampleRun Of(params string[] lines) => new ExampleRun().Run(lines);

    public ExampleRun Run(params string[] lines)
    {
        Start();
        _process.StandardInput.Write(string.Join("\n", lines) + "\n");
        return End();
    }

    public ExampleRun Start()
    {
        string args = $"\"{Path.Combine(Bin, "ErenTitanShifter.Example.dll")}\" \"{UserData}\"" + (Wearing == null ? string.Empty : $" {Wearing}");
        _process = Process.Start(new ProcessStartInfo("dotnet", args) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        _process.StandardInput.AutoFlush = true;
        return this;
    }

    /// <summary>Plays the lines, then a status, and returns what was printed up to that status.</summary>
    public string Do(params string[] lines)
    {
        _process.StandardInput.Write(string.Join("\n", lines.Append("status")) + "\n");
        var step = new StringBuilder();
        string line;
        while ((line = _process.StandardOutput.ReadLine()) != null)
        {
            step.AppendLine(line);
            if (line.StartsWith("EFFECTS", StringComparison.Ordinal)) break;
        }
        _output.Append(step);
        return step.ToString();
    }

    public ExampleRun End()
    {
        _process.StandardInput.Write("quit\n");
        _process.StandardInput.Close();
        _output.Append(_process.StandardOutput.ReadToEnd());
        _process.WaitForExit();
        Assert.True(_process.ExitCode == 0, Output);
        return this;
    }

    public string[] Lines => Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    public bool Has(string text) => Output.Contains(text, StringComparison.Ordinal);
    public int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;
    public int IndexOf(string text, int from = 0) => Array.FindIndex(Lines, from, l => l.Contains(text, StringComparison.Ordinal));
    public string Line(string text) => Lines.FirstOrDefault(l => l.Contains(text, StringComparison.Ordinal)) ?? string.Empty;
    public string LastLine(string text) => Lines.LastOrDefault(l => l.Contains(text, StringComparison.Ordinal)) ?? string.Empty;

    public void Contains(params string[] texts)
    {
        foreach (string text in texts) Assert.True(Has(text), $"missing \"{text}\" in:\n{Output}");
    }

    public void Lacks(params string[] texts)
    {
        foreach (string text in texts) Assert.False(Has(text), $"unexpected \"{text}\" in:\n{Output}");
    }

    /// <summary>The texts appear on lines in this order.</summary>
    public void InOrder(params string[] texts)
    {
        int at = 0;
        foreach (string text in texts)
        {
            int found = IndexOf(text, at);
            Assert.True(found >= 0, $"missing \"{text}\" after line {at} in:\n{Output}");
            at = found;
        }
    }

    /// <summary>One script made of several parts, in order.</summary>
    public static string[] Script(params string[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>The lines that make a finger bite with the right hand, and a Titan that has settled.</summary>
    public static readonly string[] Bite = { "hand right mouth", "trigger right down", "wait 0.35", "trigger right up", "hand right rest" };
    public static readonly string[] Titan = Bite.Append("wait 2.5").ToArray();
    public static readonly string[] Nape = { "hand right nape", "wait 0.3", "trigger right down", "wait 0.6", "trigger right up", "hand right rest" };
}
