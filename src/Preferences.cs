/*
 * Keeps per-player interface preferences in JSON files: window position, scale, fade, panel key,
 * and per-key visibility for cages and troughs. LocalPreferences shares one static Current object,
 * loads it from a per-player file when Select is given a new nonzero player, and uses defaults if
 * that read fails. Save writes Current back only after a player has been selected. Reading
 * validates the data and upgrades schema 1 to 2; saving validates first and then writes through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using HarmonyLib;

namespace Ellavex.Beastferry;

[DataContract]
public sealed class CagePreference
{
    /// <summary>
    /// Validate accepts only digits, ':' and '-' here, up to 100 characters.
    /// </summary>
    [DataMember] public string animal = "";
    [DataMember] public bool visible = true;
}

[DataContract]
public sealed class PersonalPreferences
{
    [DataMember] public int schema = 2;
    [DataMember] public float windowX = .55f, windowY = .94f, scale = 1f;
    [DataMember] public bool fade = true, showCages = false;
    [DataMember] public int panelKey = 0;
    [DataMember] public List<CagePreference> cages = new();
    /// <summary>
    /// When troughs is absent from a file, the OnDeserialized hook below turns null into an empty
    /// list, since Validate rejects null.
    /// </summary>
    [DataMember(EmitDefaultValue = false)] public List<CagePreference> troughs = new();
    [OnDeserialized]
    void Defaults(StreamingContext context) { troughs ??= new(); }
    /// <summary>
    /// Throws instead of repairing, so one out-of-range field makes Read fail and the caller fall
    /// back to defaults.
    /// </summary>
    public void Validate()
    {
        if (troughs == null || troughs.Count > 2048 || troughs.Any(c => c == null || c.animal == null || c.animal.Length > 100 || !c.animal.All(ch => char.IsDigit(ch) || ch == ':' || ch == '-'))) throw new ArgumentException("Invalid trough preferences");
        if ((schema != 1 && schema != 2) || !Profiles.Finite(windowX) || !Profiles.Finite(windowY) || !Profiles.Finite(scale) ||
            windowX < 0f || windowX > 1f || windowY < 0f || windowY > 1f || scale < .65 || scale > 1.5 ||
            panelKey < 0 || panelKey > 512 ||
            cages == null || cages.Count > 2048 || cages.Any(c => c == null || c.animal == null || c.animal.Length > 100 || !c.animal.All(ch => char.IsDigit(ch) || ch == ':' || ch == '-')))
            throw new ArgumentException("Invalid personal preferences");
    }
    /// <summary>
    /// The setters keep one entry per key, but files read from disk may repeat a key, so the last
    /// entry wins. Unknown animals follow showCages.
    /// </summary>
    public bool CageVisible(string animal) => cages.LastOrDefault(c => c.animal == animal)?.visible ?? showCages;
    /// <summary>
    /// Boats with no entry count as visible.
    /// </summary>
    public bool TroughVisible(string boat) => troughs.LastOrDefault(c => c.animal == boat)?.visible ?? true;
    /// <summary>
    /// Removing the old entry before trimming the oldest keeps the list within the 2048 cap that
    /// Validate checks, so Save does not throw.
    /// </summary>
    public void SetTroughVisible(string boat, bool visible) { troughs.RemoveAll(c => c.animal == boat); if (troughs.Count >= 2048) troughs.RemoveAt(0); troughs.Add(new CagePreference { animal = boat, visible = visible }); }
    public void SetCageVisible(string animal, bool visible)
    {
        cages.RemoveAll(c => c.animal == animal);
        if (cages.Count >= 2048) cages.RemoveAt(0);
        cages.Add(new CagePreference { animal = animal, visible = visible });
    }
    public static PersonalPreferences Read(string path)
    {
        if (!File.Exists(path)) return new();
        using FileStream stream = File.OpenRead(path);
        // Rejects files over 512 KiB before parsing.
        if (stream.Length > 524288) throw new ArgumentException("Personal preferences too large");
        var result = new DataContractJsonSerializer(typeof(PersonalPreferences)).ReadObject(stream) as PersonalPreferences ?? throw new ArgumentException("Missing personal preferences");
        result.Validate();
        // Schema 1 files are upgraded in memory with showCages forced off, and are stored as
        // schema 2 on the next Save.
        if (result.schema == 1) { result.schema = 2; result.showCages = false; }
        return result;
    }
    public void Save(string path)
    {
        Validate();
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new ArgumentException("Missing preferences directory"));
        // The temporary file sits beside the target so it can be replaced or moved into place. The
        // finally block removes it if writing or replacing fails.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (FileStream stream = File.Create(temp))
                new DataContractJsonSerializer(typeof(PersonalPreferences)).WriteObject(stream, this);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Invariant culture keeps the file name independent of the current culture's number format.
    /// </summary>
    public static string PlayerPath(string directory, long player) =>
        Path.Combine(directory, "player-" + player.ToString(CultureInfo.InvariantCulture) + ".json");
}

internal sealed class ClientSetting<T>
{
    /// <summary>
    /// Invoked on every read of Value, so nothing is cached.
    /// </summary>
    private readonly Func<T> read;
    internal ClientSetting(Func<T> read) { this.read = read; }
    internal T Value => read();
}

internal static class LocalPreferences
{
    internal static PersonalPreferences Current = new();
    static string path = "";
    static long selected;
    internal static void Select(long player)
    {
        // Zero means no player. Reselecting the current player keeps the in-memory Current without
        // rereading the file.
        if (player == 0 || selected == player) return;
        path = PersonalPreferences.PlayerPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellavex", "Beastferry", "players"), player);
        selected = player;
        // The path stays set after a failed read, so the next Save overwrites the unreadable file
        // with defaults.
        try { Current = PersonalPreferences.Read(path); }
        catch (Exception error) { Current = new(); Plugin.Instance.Logger.LogWarning("Personal settings unavailable; using this player's defaults: " + error.Message); }
    }
    internal static void Save()
    {
        if (selected == 0) return;
        try { Current.Save(path); }
        catch (Exception error) { Plugin.Instance.Logger.LogWarning("Could not save personal settings: " + error.Message); }
    }
    /// <summary>
    /// Prefixing the world UID keeps the same object id in different worlds from sharing a
    /// preference.
    /// </summary>
    internal static string AnimalKey(Character character) => ZNet.instance.GetWorldUID() + ":" + character.GetZDOID();
}
