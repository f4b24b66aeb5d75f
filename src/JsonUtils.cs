using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Reads and writes save files as JSON under Application.persistentDataPath.
/// </summary>
public static class JsonUtils<T>
{
    /// <summary>
    /// Returns null on success; a FileLoadException when the file is missing or unreadable, the
    /// parse error otherwise (data is then default).
    /// </summary>
    public static Exception Load(string file, out T data, GameUtils.ELoadType loadType)
    {
        data = default(T);
        string json;

        try
        {
            json = File.ReadAllText(Path.Combine(Application.persistentDataPath, file));
        }
        catch (Exception e)
        {
            return new FileLoadException(e.Message, file, e);
        }

        try
        {
            data = JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception e)
        {
            return e;
        }

        return null;
    }

    public static void Save(string file, T data, bool prettyPrint)
    {
        string json = JsonConvert.SerializeObject(data, prettyPrint ? Formatting.Indented : Formatting.None);
        File.WriteAllText(Path.Combine(Application.persistentDataPath, file), json);
    }
}
