// The content the storage jobs need: a ward, which keeps the chests under it from players it does
// not permit.
namespace TortaTra.Host
{
    public static partial class Content
    {
        static partial void MakeStorage()
        {
            if (!Prefabs.ContainsKey("guard_stone")) Piece("guard_stone", "$piece_guardstone").AddComponent<PrivateArea>().m_name = "$piece_guardstone";
        }
    }
}
