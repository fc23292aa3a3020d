// The content the storage jobs need: the local player's profile, so the chests the player places
// carry a creator (the game gives every character a non-zero id), and a ward to keep chests behind.
namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeStorage()
        {
            if (Game.instance.m_playerProfile == null) Game.instance.m_playerProfile = new PlayerProfile("Tester", 1001L);
            if (!Prefabs.ContainsKey("guard_stone")) Piece("guard_stone", "$piece_guardstone").AddComponent<PrivateArea>().m_name = "$piece_guardstone";
        }
    }
}
