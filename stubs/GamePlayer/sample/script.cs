// Sample game script for the game player stand-in: compiled and loaded at start, like an engine's game script.
public static class GameScript
{
    public static string Text()
    {
        return "Script says: the well is " + (3 * 4) + " metres deep.";
    }

    public static void Fail()
    {
        throw new System.InvalidOperationException("the script's error path");
    }
}
