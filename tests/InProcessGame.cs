using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// One game shared in order by the rule tests of this process (the singletons keep static state):
/// started once on the menu with its own save folder, then driven frame by frame.
/// </summary>
public static class InProcessGame
{
    static string saveFolder;

    public static string SaveFolder
    {
        get
        {
            if (saveFolder == null)
            {
                saveFolder = HostRun.NewSaveFolder();
                Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", saveFolder);
                UnityEngine.Random.InitState(1);
                SceneManager.LoadScene("Menu");
                Frames(30);
            }
            return saveFolder;
        }
    }

    public static void Start()
    {
        _ = SaveFolder;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineHost.RunFrame();
        }
    }

    public static void Load(string scene, int frames)
    {
        Start();
        SceneManager.LoadScene(scene);
        Frames(frames);
    }

    // What the game printed (its sounds and events) while the action ran.
    public static string Printed(Action action)
    {
        TextWriter console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }
}
