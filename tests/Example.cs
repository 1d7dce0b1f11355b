using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>Runs the example as a new user would, in a folder of its own: the plugin loads through the same host.</summary>
internal static class Example
{
    /// <summary>What the example printed for the commands, and its config file after it ended.</summary>
    public static (string Output, string Config) Run(string commands, string config = null, string args = "")
    {
        var dir = Directory.CreateTempSubdirectory("tamebond").FullName;
        var file = Path.Combine(dir, "BepInEx", "config", "melnelin.TameBond.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        if (config != null) File.WriteAllText(file, config);
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" {args}")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using (var host = Process.Start(start))
        {
            host.StandardInput.Write(commands);
            host.StandardInput.Close();
            var output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            var written = File.ReadAllText(file);
            Directory.Delete(dir, true);
            return (output, written);
        }
    }

    /// <summary>Each part stands in the output after the one before it.</summary>
    public static void InOrder(string output, params string[] parts)
    {
        var at = 0;
        foreach (var part in parts)
        {
            var found = output.IndexOf(part, at, System.StringComparison.Ordinal);
            Assert.True(found >= 0, $"'{part}' missing after position {at} in:\n{output}");
            at = found + part.Length;
        }
    }
}
