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
    public static string NewSaveFolder()
    {
        return Directory.CreateTempSubdirectory("game-saves-").FullName;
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
