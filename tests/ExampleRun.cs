using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ErenTitanShifter.Tests;

/// <summary>
/// One run of the example host (the loader, the game and the player around the mod) on a script of
/// actions, in its own process and its own UserData folder.
/// </summary>
public sealed class ExampleRun
{
    public string Root { get; }
    public string UserData => Path.Combine(Root, "UserData");
    public string Output { get; private set; } = string.Empty;

    public ExampleRun(string root = null)
    {
        Root = root ?? Path.Combine(Path.GetTempPath(), "ets-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(UserData);
    }

    public static ExampleRun Of(params string[] lines) => new ExampleRun().Run(lines);

    public ExampleRun Run(params string[] lines)
    {
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "ErenTitanShifter.Example.dll")}\" \"{UserData}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(string.Join("\n", lines) + "\nquit\n");
        process.StandardInput.Close();
        Output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, Output + error.Result);
        return this;
    }

    public string[] Lines => Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    public bool Has(string text) => Output.Contains(text, StringComparison.Ordinal);
    public int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;

    /// <summary>The index of the first line holding the text, or -1.</summary>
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

    /// <summary>The texts appear in this order.</summary>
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

    public string Cfg => File.ReadAllText(Path.Combine(UserData, "MelonPreferences.cfg"));
}
