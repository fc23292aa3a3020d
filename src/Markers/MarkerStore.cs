using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TortaTra.Markers;

/// <summary>One marked spot, named and placed in the world.</summary>
internal sealed class Marker
{
    public string Name;
    public Vector3 Position;

    /// <summary>
    /// Whether the spot has been done with.
    /// Old saves have no record of it, so their spots are read as not done.
    /// </summary>
    public bool Done;
}

/// <summary>
/// The marker list of the world the player is in.
///
/// It is kept in the character's `m_customData` under one entry per world, so each world has its own list and it is saved with the character.
/// </summary>
internal static class MarkerStore
{
    /// <summary>The start of the entry's key, followed by the world's id.</summary>
    private const string DataPrefix = "TortaTra.Markers.";

    /// <summary>
    /// The layout of the entry.
    /// Version 1 stores each spot's name and position only, version 2 adds whether it is done with, and an entry that does not read as either is not touched at all, so that a future build never finds its list emptied by the one it replaced.
    /// </summary>
    private const int FormatVersion = 2;

    /// <summary>The layout a version 1 entry is read with, the spots of it are all still to be done with.</summary>
    private const int FormatWithoutDone = 1;

    /// <summary>The most spots one world keeps.</summary>
    public const int MaxMarkers = 2000;

    /// <summary>The longest name a spot and a group may have.</summary>
    public const int MaxNameLength = 40;

    /// <summary>Two spots of the same name closer than this apart are one spot.</summary>
    private const float SamePlace = 2f;

    /// <summary>The player the list below belongs to, null while none is up or the world is not yet running.</summary>
    private static Player _owner;

    /// <summary>The world the list below belongs to.</summary>
    private static long _world;

    /// <summary>Whether the entry of this world could not be read, in which case it is not written over.</summary>
    private static bool _unreadable;

    private static readonly List<Marker> Items = new();
    private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Strips the formatting tags a name could have been typed with, which would otherwise show as written in the map and the list.</summary>
    private static readonly Regex Tags = new("<[^>]*>", RegexOptions.Compiled);

    /// <summary>The name the player has last put a marker down under, the default name for the next one.</summary>
    private static string _lastName = string.Empty;

    /// <summary>Bumped whenever the list changes, names, groups, hides and done marks alike.</summary>
    public static int Revision { get; private set; }

    /// <summary>
    /// Bumped whenever spots, names or hides change, but not when a spot is only marked done.
    /// </summary>
    public static int ShapeRevision { get; private set; }

    /// <summary>The markers of the world behind the player, call <see cref="Ensure"/> first.</summary>
    public static IReadOnlyList<Marker> All => Items;

    /// <summary>The name the player has last put a marker down under.</summary>
    public static string LastName => _lastName;

    /// <summary>Reads the list of the world behind the player when it is not read yet, and says whether it is there to read at all.</summary>
    public static bool Ensure()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null || ZNet.instance.GetWorld() == null)
        {
            // Forgotten only once, while a list is still held, so the revisions are not bumped
            // every frame without a player.
            if (_owner != null) Forget();
            return false;
        }
        long world = ZNet.instance.GetWorldUID();
        // The same player in the same world keeps the list in memory and is not read again.
        if (player == _owner && world == _world) return !_unreadable;
        Forget();
        _owner = player;
        _world = world;
        Read(player);
        return !_unreadable;
    }

    /// <summary>Drops the list in memory, so that it is read again for the player and world now running.</summary>
    private static void Forget()
    {
        _owner = null;
        _world = 0;
        _unreadable = false;
        Items.Clear();
        Hidden.Clear();
        _lastName = string.Empty;
        // Both revisions move together, so views bound to either one redraw for the new world.
        int next = Revision + 1;
        Revision = next;
        ShapeRevision = next;
    }

    /// <summary>Turns a typed name into one this plugin keeps: no formatting tags, no line breaks or tabs, no runs of spaces, and no longer than <see cref="MaxNameLength"/>.</summary>
    public static string Clean(string name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        // Tags are stripped before trimming, so spaces left around a removed tag are trimmed or
        // collapsed too.
        name = Tags.Replace(name, string.Empty).Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ').Trim();
        while (name.Contains("  ")) name = name.Replace("  ", " ");
        // Trimmed again after the cut, so a name cut at a space does not end in one.
        return name.Length <= MaxNameLength ? name : name.Substring(0, MaxNameLength).TrimEnd();
    }

    /// <summary>Whether two names read as the same group.</summary>
    public static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every group that has a marker on it, in the order they were first put down.</summary>
    public static List<string> GroupNames()
    {
        return GroupNames(null);
    }

    /// <summary>Like <see cref="GroupNames()"/>, but leaving one marker out, so that a marker being renamed is not matched against its own name.</summary>
    private static List<string> GroupNames(Marker except)
    {
        List<string> names = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (Marker marker in Items)
            if (!ReferenceEquals(marker, except) && seen.Add(marker.Name)) names.Add(marker.Name);
        return names;
    }

    /// <summary>
    /// Puts a spot down, under a group name already kept when one reads the same, so that no second spelling of it starts.
    /// A spot within <see cref="SamePlace"/> of a spot with the same name is not added again.
    /// </summary>
    public static AddResult Add(string name, Vector3 position)
    {
        name = Clean(name);
        if (name.Length == 0 || !Ensure()) return AddResult.Invalid;
        foreach (Marker marker in Items)
            if (SameName(marker.Name, name) && Utils.DistanceXZ(marker.Position, position) < SamePlace) return AddResult.Exists;
        // Checked after the duplicate test, so a spot already there reads as existing even on a
        // full list.
        if (Items.Count >= MaxMarkers) return AddResult.Full;
        // The kept spelling wins, so "Iron" typed as "iron" joins the existing group.
        string existing = GroupNames().Find(group => SameName(group, name));
        Items.Add(new Marker { Name = existing ?? name, Position = position });
        _lastName = existing ?? name;
        Changed();
        return AddResult.Added;
    }

    /// <summary>Takes one marker up again.</summary>
    public static void Remove(Marker marker)
    {
        if (marker == null || !Items.Remove(marker)) return;
        Changed();
    }

    /// <summary>Takes every marker of one group up again, and the group's hide with it if any.</summary>
    public static void RemoveGroup(string name)
    {
        if (Items.RemoveAll(marker => SameName(marker.Name, name)) == 0) return;
        // The hide is removed by the given name; the set ignores case, so any spelling of the
        // group matches.
        Hidden.Remove(name);
        Changed();
    }

    /// <summary>Names one marker anew, into an existing group when one reads the same, else under its own name.</summary>
    public static void Rename(Marker marker, string name)
    {
        name = Clean(name);
        if (marker == null || name.Length == 0 || !Items.Contains(marker)) return;
        string existing = GroupNames(marker).Find(group => SameName(group, name));
        marker.Name = existing ?? name;
        Changed();
    }

    /// <summary>Names every marker of one group anew, joining another group that reads the same, and carries the group's hide over to the new name.</summary>
    public static void RenameGroup(string from, string to)
    {
        to = Clean(to);
        // Names that differ only in case still pass, so a group can be respelled.
        if (to.Length == 0 || from == to) return;
        // A group matching only the old name is skipped, so a respelling takes the new spelling
        // rather than the old one.
        string existing = GroupNames().Find(group => SameName(group, to) && !SameName(group, from)) ?? to;
        bool wasHidden = Hidden.Remove(from);
        bool changedAny = false;
        foreach (Marker marker in Items)
            if (SameName(marker.Name, from))
            {
                marker.Name = existing;
                changedAny = true;
            }
        // Added under the final name, so a hide follows the group even when it joins another.
        if (wasHidden) Hidden.Add(existing);
        if (changedAny) Changed();
    }

    /// <summary>Marks one spot done or not done, writing the save when it changes.</summary>
    public static void SetDone(Marker marker, bool done)
    {
        if (marker == null || marker.Done == done || !Items.Contains(marker)) return;
        marker.Done = done;
        // Only the full revision moves, since being done changes no spot, name or hide.
        Revision++;
        Write();
    }

    /// <summary>Whether the markers of the named group are hidden from the map.</summary>
    public static bool IsHidden(string name) => Hidden.Contains(name);

    /// <summary>Hides or shows the markers of one group on the map.</summary>
    public static void SetHidden(string name, bool hidden)
    {
        if (hidden ? Hidden.Add(name) : Hidden.Remove(name)) Changed();
    }

    /// <summary>Hides or shows the markers of every group on the map at once, each of them as <see cref="SetHidden"/> would.</summary>
    public static void SetAllHidden(bool hidden)
    {
        bool changedAny = false;
        // Only groups with a marker are hidden, so no hide is kept for a name without spots.
        if (hidden) foreach (string name in GroupNames()) changedAny |= Hidden.Add(name);
        else if (Hidden.Count > 0)
        {
            Hidden.Clear();
            changedAny = true;
        }

        if (changedAny) Changed();
    }

    private static void Changed()
    {
        int next = Revision + 1;
        Revision = next;
        ShapeRevision = next;
        Write();
    }

    private static string Key => DataPrefix + _world.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the list of the world behind the player, and removes the entry once no marker, no hide, and no remembered name is left.
    /// A hide whose name sits on no marker any more is dropped first.
    /// </summary>
    private static void Write()
    {
        // Nothing is written while no player is held or the entry could not be read, so an
        // unreadable entry is never overwritten.
        if (_owner == null || _unreadable) return;
        // Hides whose group has no marker left are dropped before writing, so they neither fill
        // the save nor keep the entry alive.
        Hidden.RemoveWhere(name => Items.Find(marker => SameName(marker.Name, name)) == null);
        ZPackage package = new();
        package.Write(FormatVersion);
        package.Write(Items.Count);
        foreach (Marker marker in Items)
        {
            package.Write(marker.Name);
            package.Write(marker.Position);
            package.Write(marker.Done);
        }

        package.Write(Hidden.Count);
        foreach (string name in Hidden) package.Write(name);
        package.Write(_lastName ?? string.Empty);
        // The entry is removed rather than saved empty, so a world without markers leaves nothing
        // in the character.
        if (Items.Count == 0 && Hidden.Count == 0 && string.IsNullOrEmpty(_lastName)) _owner.m_customData.Remove(Key);
        else _owner.m_customData[Key] = package.GetBase64();
    }

    /// <summary>Reads the list from the player's character, leaving it empty when there is none, or when the entry cannot be read or is more than the list keeps, in which case the entry is left standing untouched rather than overwritten with the empty list.</summary>
    private static void Read(Player player)
    {
        if (!player.m_customData.TryGetValue(Key, out string data) || string.IsNullOrEmpty(data)) return;
        try
        {
            ZPackage package = new(data);
            int format = package.ReadInt();
            // Unknown layouts throw, so the catch below keeps the entry untouched.
            if (format != FormatVersion && format != FormatWithoutDone) throw new InvalidOperationException("unknown format " + format);
            int count = package.ReadInt();
            // A count outside 0 to 2000 reads as damage, not as a list to build.
            if (count < 0 || count > MaxMarkers) throw new InvalidOperationException("count " + count);
            for (int i = 0; i < count; i++)
            {
                string name = Clean(package.ReadString());
                Vector3 position = package.ReadVector3();
                // Version 1 entries have no done flag to read, so their spots are not done and the
                // flag is not read.
                bool done = format != FormatWithoutDone && package.ReadBool();
                // A name that cleans to nothing is dropped, yet its position and flag were read so
                // the rest stays aligned.
                if (name.Length > 0) Items.Add(new Marker { Name = name, Position = position, Done = done });
            }

            int hidden = package.ReadInt();
            if (hidden < 0 || hidden > MaxMarkers) throw new InvalidOperationException("hidden " + hidden);
            for (int i = 0; i < hidden; i++) Hidden.Add(package.ReadString());
            _lastName = Clean(package.ReadString());
        }
        catch (Exception e)
        {
            Items.Clear();
            Hidden.Clear();
            _lastName = string.Empty;
            // The list stays empty and marked unreadable until the player or world changes, and
            // Write leaves the entry alone meanwhile.
            _unreadable = true;
            Core.Log.Warning("Could not read the markers of this world, they stay in the save as they are: " + e.Message);
        }

        // The list has changed, whether it was read or emptied by a failed read.
        int next = Revision + 1;
        Revision = next;
        ShapeRevision = next;
    }

    /// <summary>What adding a spot led to.</summary>
    public enum AddResult
    {
        Added,
        Exists,
        Full,
        Invalid,
    }
}
