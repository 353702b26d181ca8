/*
 * The game's side of the host: the main menu with its world generator, and the host verbs that do
 * what a player does with the game's own screens.
 */
using UnityEngine;

public static class Game
{
    public static void ShowMainMenu()
    {
        Console.instance = new GameObject("Console").AddComponent<Console>();
        new GameObject("Menu").AddComponent<FejdStartup>().Awake();
        WorldGenerator.Initialize(World.GetMenuWorld());
    }

    /// <summary>Runs a host verb; false when the words name none.</summary>
    public static bool Run(string[] words)
    {
        return false;
    }

    public static void Frame(float dt)
    {
    }
}
