// The example host: it does the loader's part (a BepInEx_Manager object kept across scenes, with the
// plug-in added to it), then drives the engine stand-in from commands read one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MyFoothold.Example;

public static class Host
{
    private const float FrameSeconds = 1f / 60f;

    public static void Main()
    {
        Load();
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            Run(line);
        }
    }

    public static void Load()
    {
        var manager = new GameObject("BepInEx_Manager");
        // Kept across scenes, so a "scene" command leaves the plug-in in place.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
    }

    public static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;

        // Only the exception types in the filter below skip the line; any other exception ends the
        // run.
        try
        {
            switch (words[0])
            {
                case "scene":
                    SceneManager.LoadScene(words[1]);
                    // Each scene gets a fresh camera, since loading a scene destroys the old one;
                    // "camera" throws until the first scene.
                    new GameObject("Main Camera").AddComponent<Camera>();
                    break;
                case "camera":
                    (Camera.main ?? throw new InvalidOperationException("there is no camera before a scene")).transform.position = Point(words, 1);
                    break;
                case "tri":
                    AddTriangle(words);
                    break;
                case "press":
                    Input.PressKey(Enum.Parse<KeyCode>(words[1], true));
                    break;
                case "wait":
                    // Seconds become whole 1/60 s frames. "wait 0.5" runs 30 frames; "wait 0.005"
                    // rounds to 0 and runs none, as does any negative time.
                    for (int frame = Mathf.RoundToInt(Number(words[1]) / FrameSeconds); frame > 0; frame--)
                        Time.RunFrame(FrameSeconds);
                    break;
                case "set":
                    // The text after the command word is split at the first '=' only, so the value
                    // may itself hold '='. "set Key = 3" gives key "Key" and value " 3". A line
                    // without '=' throws IndexOutOfRangeException.
                    string[] setting = line.Substring(line.IndexOf("set") + 3).Split('=', 2);
                    Plugin.Instance.Config["General", setting[0].Trim()].SetSerializedValue(setting[1]);
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Console.WriteLine($"skipped '{line}': there is no command '{words[0]}'");
                    break;
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is KeyNotFoundException
                                  || e is IndexOutOfRangeException || e is InvalidOperationException)
        {
            Console.WriteLine($"skipped '{line}': {e.Message}");
        }
    }

    // One terrain triangle on the default layer; "unstandable" marks it as ground that can't be stood on.
    private static void AddTriangle(string[] words)
    {
        var terrain = new GameObject("Terrain");
        terrain.AddComponent<MeshCollider>().sharedMesh = new Mesh
        {
            vertices = new[] { Point(words, 1), Point(words, 4), Point(words, 7) },
            triangles = new[] { 0, 1, 2 }
        };
        if (words.Length > 10 && words[10] == "unstandable")
            terrain.AddComponent<CollisionModifier>().standable = false;
    }

    private static void Show()
    {
        var systems = UnityEngine.Object.FindObjectsOfType<ParticleSystem>();
        if (systems.Length == 0) Console.WriteLine("no marker systems in this scene");
        foreach (var system in systems)
        {
            var first = new ParticleSystem.Particle[1];
            // Only the first particle is shown; an empty system prints its name and count alone.
            string shown = system.GetParticles(first, 1) == 0 ? "" : string.Format(CultureInfo.InvariantCulture,
                " colour {0:F2} {1:F2} {2:F2} at {3:F2} {4:F2} {5:F2}", first[0].startColor.r, first[0].startColor.g,
                first[0].startColor.b, first[0].position.x, first[0].position.y, first[0].position.z);
            Console.WriteLine($"{system.name} {system.particleCount}{shown}");
        }
    }

    private static Vector3 Point(string[] words, int start) =>
        new Vector3(Number(words[start]), Number(words[start + 1]), Number(words[start + 2]));

    /// <summary>
    /// Invariant culture, so "0.5" parses the same under any locale.
    /// </summary>
    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);
}
