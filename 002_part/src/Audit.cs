/*
 * Walks a scenario folder, follows the references it can parse, and collects problems into the
 * public collections that Summary, CountSummary and Details later format. All pops folders from a
 * stack and hands each file to Visit at depth 0. Visit reads each file at most once and, by the
 * kind Data.Read reports, scans route include and load statements, scenario Route, Vehicle and
 * Image entries, or a fixed set of vehicle keys. Each reference goes through Reference, which
 * resolves it against the owner's folder, records absent targets, checks plugin bitness with Bits,
 * and recurses into Visit or Assets. Run All or Visit before reading any summary property.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

internal class Audit
{
    public const string VehicleAlert = "車両データが不足しています";
    private readonly string root;
    /// <summary>
    /// Zero makes Visit try pack.Major 6 and then 5; any other value is the only version checked.
    /// </summary>
    private readonly int major;
    /// <summary>
    /// Counts files that Data.Read parsed; when it is 0 both summaries add "確認済みのデータ 0件".
    /// </summary>
    public int Checked;

    /// <summary>
    /// For ".../205-5000/Vehicle.txt" the folder matches, giving "205系5000番台"; the file name is
    /// added in brackets unless it is "Vehicle". A non-matching folder "Foo" with file "Car" gives
    /// "Car（Foo）".
    /// </summary>
    static string VehicleName(string path)
    {
        string folder = Path.GetFileName(Path.GetDirectoryName(path));
        string file = Path.GetFileNameWithoutExtension(path);
        Match m = Regex.Match(folder, @"^([A-Z]?\d{3,4})(?:-(\d+))?$");
        if (m.Success) return m.Groups[1].Value + "系" + (m.Groups[2].Success ? m.Groups[2].Value + "番台" : "") + (file.Equals("Vehicle", StringComparison.OrdinalIgnoreCase) ? "" : "（" + file + "）");
        return file.Equals("Vehicle", StringComparison.OrdinalIgnoreCase) ? folder : file + "（" + folder + "）";
    }

    public string VehicleList
    {
        get {
            // Uses the scenario's VehicleTitle where one was stored and shows at most 8 names;
            // with 11 missing vehicles it shows 8 and appends "ほか3件".
            return string.Join("　／　", MissingVehicles.Select(p => VehicleTitles.ContainsKey(p) ? VehicleTitles[p] : VehicleName(p)).Take(8).ToArray()) + (MissingVehicles.Count > 8 ? "　ほか" + (MissingVehicles.Count - 8) + "件" : "");
        }
    }

    /// <summary>
    /// Full paths of absent targets, vehicles included; MissingVehicles is a subset of it.
    /// Case-insensitive comparers merge paths that differ only in case.
    /// </summary>
    public SortedSet<string> Missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    public SortedSet<string> MissingVehicles = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the missing vehicle path, with the VehicleTitle read from the scenario that
    /// referenced it.
    /// </summary>
    public Dictionary<string, string> VehicleTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public SortedSet<string> Affected = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Notes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public List<string> Locked = new List<string>();
    public List<string> Wrong = new List<string>();
    /// <summary>
    /// Stops repeat visits and include cycles; Visit adds to it before any parsing.
    /// </summary>
    HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public Audit(string folder, int version) { root = folder; major = version; }

    /// <summary>
    /// Missing non-vehicle files, shown as "parent folder の file name".
    /// </summary>
    public string[] Names { get { return Missing.Where(p => !MissingVehicles.Contains(p)).Select(p => Path.GetFileName(Path.GetDirectoryName(p)) + " の " + Path.GetFileName(p)).ToArray(); } }

    public string CountSummary {
        get {
            List<string> parts = new List<string>();
            // Only missing files and bitness mismatches count as errors; Locked and Notes do not.
            int actionable = Missing.Count + Wrong.Count;
            // With Checked 0 and no errors the error line is dropped and only the zero-checked
            // line and other nonzero counts remain.
            if (Checked > 0 || actionable > 0) parts.Add("エラー " + actionable + "件");
            if (Checked == 0) parts.Add("確認済みのデータ 0件");
            if (MissingVehicles.Count > 0) parts.Add("不足車両 " + MissingVehicles.Count + "件");
            if (Missing.Count > MissingVehicles.Count) parts.Add("不足ファイル " + (Missing.Count - MissingVehicles.Count) + "件");
            if (Wrong.Count > 0) parts.Add("プラグインのビット数不一致 " + Wrong.Count + "件");
            if (Locked.Count > 0) parts.Add("ダウンロードの印があるファイル " + Locked.Count + "件");
            if (Notes.Count > 0) parts.Add("未確認の項目 " + Notes.Count + "件");
            return string.Join("\n", parts);
        }
    }

    public string Summary {
        get {
            List<string> parts = new List<string>();
            int actionable = Missing.Count + Wrong.Count;
            if (actionable > 0) parts.Add("エラー " + actionable + "件");
            if (MissingVehicles.Count > 0) parts.Add(VehicleAlert + "（" + MissingVehicles.Count + "件）\n" + VehicleList + "\n必要な車両をインストールするか、「路線と車両」で別の車両を選んでください。");
            string[] names = Names;
            if (names.Length > 0) parts.Add("不足ファイル " + names.Length + "件\n" + string.Join("\n", names.Take(8).ToArray()) + (names.Length > 8 ? "\nほか" + (names.Length - 8) + "件" : "") + "\n不足ファイルを含む配布データをインストールしてください。");
            if (Wrong.Count > 0) parts.Add("プラグインのビット数不一致 " + Wrong.Count + "件");
            // Download-marked files are mentioned here only when one of them is a DLL; Details
            // lists them all.
            if (Locked.Any(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) parts.Add("インターネットから入手した印が付いたプラグインがあります。BVEで読み込めない場合があります。");
            if (Checked == 0) parts.Add("確認済みのデータ 0件");
            if (Notes.Count > 0) parts.Add("未確認の項目 " + Notes.Count + "件");
            return string.Join("\n", parts.ToArray());
        }
    }

    public IEnumerable<string> Details {
        get {
            // Order is affected scenarios, missing files, bitness messages, marked files, then
            // notes; Notes is a HashSet, so its order is not defined.
            return Affected.Select(x => "対象路線　" + x).Concat(Missing.Select(x => "不足ファイル　" + x)).Concat(Wrong).Concat(Locked.Select(x => "ダウンロードの印あり　" + x)).Concat(Notes);
        }
    }

    public static int Bits(string p)
    {
        using (FileStream f = File.OpenRead(p))
            return Bits(f);
    }

    /// <summary>
    /// Reads the PE header: "MZ" at offset 0, the header offset stored at byte 60, then "PE\0\0"
    /// and the machine field. 0x8664 gives 64 and 0x014c gives 32; non-PE files and other machines
    /// give 0. Disposing the BinaryReader also closes the stream.
    /// </summary>
    public static int Bits(Stream f)
    {
        using (BinaryReader r = new BinaryReader(f))
        {
            if (f.Length < 64 || r.ReadUInt16() != 0x5A4D) return 0;
            r.BaseStream.Position = 60;
            r.BaseStream.Position = r.ReadUInt32();
            // Six bytes must remain: four for the signature and two for the machine field.
            if (f.Position > f.Length - 6 || r.ReadUInt32() != 0x00004550) return 0;
            ushort machine = r.ReadUInt16();
            return machine == 0x8664 ? 64 : machine == 0x014c ? 32 : 0;
        }
    }

    void Assets(string path, int depth, bool list)
    {
        // 4 << 20 is 4,194,304 bytes; larger files are noted and not scanned.
        if (new FileInfo(path).Length > 4 << 20) { Notes.Add("大きなデータのため確認できませんでした　" + path); return; }
        byte[] bytes = File.ReadAllBytes(path);
        string text;
        // Strict UTF-8 throws on invalid bytes, and the catch then decodes as Shift_JIS (code page
        // 932).
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.GetEncoding(932).GetString(bytes); }
        foreach (string raw in text.Split('\n'))
        {
            // Text after ";" or "#" is dropped. In list mode "0, sounds\horn.wav, 30" gives
            // "sounds\horn.wav"; in key mode "Bmp = panel.png" gives "panel.png". i < 1 skips
            // lines with no separator or a separator at the start.
            string line = raw.Split(';', '#')[0].Trim();
            int i = line.IndexOf(list ? ',' : '=');
            if (i < 1) continue;
            string v = line.Substring(i + 1).Split(',')[0].Trim();
            string d = v.Trim('"', '\'');
            // Only these extensions are followed, and only for existence, one level deeper.
            if (Regex.IsMatch(d, @"(?i)\.(bmp|png|jpg|wav|ogg|x|dds)$")) Reference(path, "素材", d, depth + 1);
        }
    }

    void Reference(string owner, string key, string value, int depth)
    {
        // Empty values, wildcard, pipe, colon or "$" characters and rooted paths cannot be
        // resolved here, so they become notes.
        if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new char[] { '|', '*', '?', ':', '$' }) >= 0 || Path.IsPathRooted(value)) { Notes.Add("参照先を確認できません　" + owner + "　" + key); return; }
        string target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(owner), value));
        if (!Safe.Under(root, target)) { Notes.Add("シナリオフォルダー外の参照　" + owner); return; }
        Safe.Plain(target);
        if (!File.Exists(target))
        {
            Missing.Add(target);
            // A missing vehicle also marks the referring scenario in Affected and keeps its
            // VehicleTitle for VehicleList.
            if (key == "Vehicle") { MissingVehicles.Add(target); Affected.Add(owner); Data scenario = Data.Read(root, owner); if (scenario != null && scenario.Get("VehicleTitle") != "") VehicleTitles[target] = scenario.Get("VehicleTitle"); }
            return;
        }
        if (key.StartsWith("Ats"))
        {
            // "Ats" and "Ats32" expect 32 bits and "Ats64" expects 64.
            int bits = Bits(target), wanted = key == "Ats64" ? 64 : 32;
            if (bits == 0) Notes.Add("プラグインのビット数を確認できません　" + target);
            else if (bits != wanted) Wrong.Add(key + " は" + wanted + "ビット用ですが、" + Path.GetFileName(target) + " は" + bits + "ビットです。" + wanted + "ビット版をインストールしてください。 " + owner);
        }
        // Route, Vehicle and include targets are parsed again by Visit; Sound and Panel are
        // key=value lists, while map keys such as "structure.load(" and "sound3d.load(" are comma
        // lists. Parameters, PerformanceCurve, MotorNoise, Image and "train.load(" targets are
        // only checked for existence.
        if (key == "Route" || key == "Vehicle" || key == "include")
        {
            Visit(target, depth + 1);
            if (key == "Vehicle")
            {
                Data pack = Data.Read(root, target);
                if (pack == null || pack.Kind != "vehicle") Notes.Add("車両の形式を確認できませんでした　" + target);
            }
        }
        else if (key == "Sound" || key == "Panel") Assets(target, depth, false);
        else if (key.StartsWith("structure.") || key.StartsWith("sound")) Assets(target, depth, true);
    }

    public void Visit(string file, int depth = 0)
    {
        // Caps recursion at 24 levels through Route, Vehicle and include chains.
        if (depth > 24) { Notes.Add("確認できませんでした　" + file); return; }
        if (!seen.Add(file)) return;
        try
        {
            Safe.Plain(file);
            if (Package.Zone(file)) Locked.Add(file);
            // Top-level files other than .txt get only the download-mark check.
            if (depth == 0 && !file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return;
            Data pack = Data.Read(root, file);
            // A top-level .txt that fails to parse is noted only if its name starts with vehicle
            // or scenario.
            if (pack == null) { if (depth > 0 || Regex.IsMatch(Path.GetFileName(file), @"(?i)^(vehicle|scenario)")) Notes.Add("形式を確認できませんでした　" + file); return; }
            Checked++;
            if (pack.Kind == "map")
            {
                // 8 << 20 is 8 MiB.
                if (new FileInfo(file).Length > 8 << 20) { Notes.Add("サイズ上限を超えた路線ファイル　" + file); return; }
                byte[] bytes = File.ReadAllBytes(file);
                // A "shift", "sjis" or "932" hint in the first 128 bytes selects Shift_JIS;
                // otherwise lenient UTF-8 is used.
                string text = Regex.IsMatch(Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 128)), "(?i)shift|sjis|932") ? Encoding.GetEncoding(932).GetString(bytes) : Encoding.UTF8.GetString(bytes);
                // "Structure.Load('structures.txt');" gives key "structure.load(" and value
                // "structures.txt"; "include 'a.txt'" gives key "include".
                foreach (Match m in Regex.Matches(text, @"(?im)^\s*(include\s+|(?:structure|station|signal|sound3d|sound|train)\.load\s*\(\s*)'([^'\r\n]+)'")) Reference(file, m.Groups[1].Value.Trim().ToLowerInvariant(), m.Groups[2].Value, depth);
                // Unquoted arguments and "$" expressions cannot be resolved, so the route is only
                // partly checked. The return skips version validation for maps.
                if (Regex.IsMatch(text, @"(?i)\.load\s*\(\s*[^'\s]|\$|\binclude\s+[^'\s]")) Notes.Add("式を使う路線の一部は確認できませんでした　" + file);
                return;
            }
            if (pack.Kind == "scenario")
            {
                foreach (string route in pack.Choices("Route")) Reference(file, "Route", route, depth);
                foreach (string vehicle in pack.Choices("Vehicle")) Reference(file, "Vehicle", vehicle, depth);
                if (pack.Get("Image") != "") Reference(file, "Image", pack.Get("Image"), depth);
            }
            else
            {
                foreach (string key in new[] { "Panel", "Parameters", "PerformanceCurve", "Sound", "MotorNoise", "Ats", "Ats32", "Ats64" })
                { string v = pack.Get(key); if (v != "" || (!key.StartsWith("Ats") && key != "MotorNoise")) Reference(file, key, v, depth); }
            }
            if (major == 0)
            {
                // A note is added only when neither version 6 nor 5 validates.
                pack.Major = 6; if (!pack.Valid()) { pack.Major = 5; if (!pack.Valid()) Notes.Add("BVEで使えるか確認できませんでした　" + file); }
            }
            else
            {
                pack.Major = major; if (!pack.Valid()) Notes.Add("BVE " + major + "で使えるか確認できませんでした　" + file);
            }
        }
        catch (Exception) { Notes.Add("確認できませんでした　" + file); }
    }

    /// <summary>
    /// Walks depth-first with an explicit stack. Reparse points are noted and not followed, and a
    /// failing folder is noted while the rest of the stack is still processed.
    /// </summary>
    public void All()
    {
        Stack<string> pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            string folder = pending.Pop();
            try
            {
                Safe.Plain(folder);
                foreach (string item in Directory.EnumerateFileSystemEntries(folder))
                {
                    FileAttributes attrs = File.GetAttributes(item);
                    if ((attrs & FileAttributes.ReparsePoint) != 0) Notes.Add("確認対象外のリンク　" + item);
                    else if ((attrs & FileAttributes.Directory) != 0) pending.Push(item);
                    else Visit(item, 0);
                }
            }
            catch (Exception) { Notes.Add("確認できませんでした　" + folder); }
        }
    }
}
