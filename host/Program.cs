// The start: plays the host program's part (Unity's player loop is not here). It loads the first scene,
// runs frames and passes the user's typed input in, one command a line:
//   frames N | click PATH | slide PATH VALUE | tap X Y | back | show [PATH] | quit
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        SceneManager.LoadScene("Menu");

        string line;
        // The loop ends when input runs out (ReadLine gives null) or when Run returns false for
        // "quit". EngineHost.Quit runs in both cases. Trimming keeps stray outer spaces from
        // breaking the command split.
        while ((line = Console.ReadLine()) != null && Run(line.Trim()))
        {
        }

        EngineHost.Quit();
    }

    static bool Run(string line)
    {
        // The line splits at its first space, e.g. "show Canvas/Panel" gives command "show" and
        // rest "Canvas/Panel". A line with no space leaves rest empty.
        int space = line.IndexOf(' ');
        string command = space < 0 ? line : line.Substring(0, space);
        string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();

        switch (command)
        {
            case "frames":
                // A count of zero or less runs no frame. The count must parse as an integer.
                for (int i = int.Parse(rest); i > 0; i--)
                {
                    EngineHost.RunFrame();
                }
                break;
            case "click":
                Click(rest);
                break;
            case "slide":
                // The value is split at the last space, so the path may itself contain spaces,
                // e.g. "Panel/Music Slider 0.5" gives path "Panel/Music Slider" and value 0.5.
                int last = rest.LastIndexOf(' ');
                Slide(rest.Substring(0, last), float.Parse(rest.Substring(last + 1), CultureInfo.InvariantCulture));
                break;
            case "tap":
                string[] xy = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The pointer is set first and then one frame runs, so the frame sees the tap.
                EngineHost.SetPointer(new Vector3(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture), 0f));
                EngineHost.RunFrame();
                break;
            case "back":
                EngineHost.PressKey(KeyCode.Escape);
                EngineHost.RunFrame();
                break;
            case "show":
                Show(rest);
                break;
            case "quit":
                return false;
            // A blank line does nothing and keeps the loop going.
            case "":
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }

        return true;
    }

    static void Click(string path)
    {
        GameObject target = GameObject.Find(path);
        Button button = target == null ? null : target.GetComponent<Button>();
        // A missing object, a missing Button or a non-interactable button is refused with a
        // message.
        if (button == null || !button.IsInteractable())
        {
            Console.WriteLine("cannot click " + path);
            return;
        }

        // The listeners run at once, without a frame running.
        button.onClick.Invoke();
    }

    static void Slide(string path, float value)
    {
        GameObject target = GameObject.Find(path);
        // Searching children lets the path name a parent that holds the slider.
        Slider slider = target == null ? null : target.GetComponentInChildren<Slider>();
        if (slider == null || !slider.IsInteractable())
        {
            Console.WriteLine("cannot slide " + path);
            return;
        }

        slider.value = value;
    }

    // Prints every active, non-empty Text under the path (the whole screen without one) as "path: text".
    static void Show(string path)
    {
        // GameObject.Find gives null when nothing active matches, and the null check below skips
        // it.
        GameObject[] roots = path.Length == 0 ? SceneManager.GetActiveScene().GetRootGameObjects() : new[] { GameObject.Find(path) };
        foreach (GameObject root in roots)
        {
            if (root == null || !root.activeInHierarchy)
            {
                continue;
            }

            foreach (Text text in root.GetComponentsInChildren<Text>())
            {
                if (text.gameObject.activeInHierarchy && text.enabled && !string.IsNullOrEmpty(text.text))
                {
                    // Newlines become " | " so each text prints on one line, e.g. "A\nB" prints "A
                    // | B".
                    Console.WriteLine(PathOf(text.transform) + ": " + text.text.Replace("\n", " | "));
                }
            }
        }
    }

    static string PathOf(Transform transform)
    {
        // The path is built from the root down by recursion, e.g. "Canvas/Panel/Title".
        return transform.parent == null ? transform.gameObject.name : PathOf(transform.parent) + "/" + transform.gameObject.name;
    }
}
