using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the host program in a fresh process with its own save folder, as a user would: the typed
/// commands go to its standard input and what it prints comes back.
/// </summary>
public static class HostRun
{
    /// <summary>
    /// A new save folder, holding first the given files of the game's own (name, then JSON).
    /// </summary>
    public static string NewSaveFolder(params string[] fileAndJson)
    {
        string folder = Directory.CreateTempSubdirectory("game-saves-").FullName;
        for (int i = 0; i < fileAndJson.Length; i += 2)
        {
            File.WriteAllText(Path.Combine(folder, fileAndJson[i]), fileAndJson[i + 1]);
        }
        return folder;
    }

    // Each part must be printed after the one before it.
    public static void AssertInOrder(string output, params string[] parts)
    {
        int at = 0;
        foreach (string part in parts)
        {
            int found = output.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, "missing \"" + part + "\" (in order) in:\n" + output);
            at = found + part.Length;
        }
    }

    /// <summary>
    /// The same on a device that is offline (no rewarded ad is available).
    /// </summary>
    public static string RunOffline(string saveFolder, params string[] commands)
    {
        return Run(saveFolder, "1", commands);
    }

    public static string Run(string saveFolder, params string[] commands)
    {
        return Run(saveFolder, null, commands);
    }

    static string Run(string saveFolder, string offline, string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.Environment["PERSISTENT_DATA_PATH"] = saveFolder;
        if (offline != null)
        {
            start.Environment["GAME_OFFLINE"] = offline;
        }

        using (Process process = Process.Start(start))
        {
            var error = process.StandardError.ReadToEndAsync();
            foreach (string command in commands)
            {
                process.StandardInput.WriteLine(command);
            }
            process.StandardInput.WriteLine("quit");
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output + error.Result);
            Assert.DoesNotContain("[exception]", output);
            return output;
        }
    }

    public static string ReadSave(string saveFolder, string file)
    {
        return File.ReadAllText(Path.Combine(saveFolder, file));
    }
}
