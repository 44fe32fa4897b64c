/*
 * Inspects a zip or 7z archive by running a bundled 7-Zip console through Run, then installs a
 * chosen part of it under a root folder and can undo that install. Inspect hashes the file, lists
 * and validates every entry, reads readme notes, tests the archive, builds candidate folder
 * prefixes to strip, and samples small text files to set Kind and Confidence. The caller then
 * picks one of Prefixes and a kind. Install maps entries through Plan, checks the hash again,
 * extracts to a temp folder, copies each file, records a Stamp per file and rolls everything back
 * on failure. The password field feeds every Run call until Install clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

class Package
{
    public string FileName;
    public string Kind, Confidence;
    public string Hash;
    /// <summary>
    /// Marker prefix that means keep full archive paths; Plan and AskDepth compare against it by
    /// value.
    /// </summary>
    public const string All = "すべて（階層を維持）";
    /// <summary>
    /// 8 GiB cap, applied in Inspect both to each entry and to the running total.
    /// </summary>
    const long Limit = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Archive path with backslashes mapped to uncompressed size, files only; Install compares each
    /// extracted file's length against it.
    /// </summary>
    public Dictionary<string, long> Entries = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Candidate leading folders to strip; Plan rejects any prefix not in this list.
    /// </summary>
    public List<string> Prefixes = new List<string>();
    public readonly List<string> Leftovers = new List<string>();
    /// <summary>
    /// Entries the listing marks as encrypted; any entry here makes Encrypted true.
    /// </summary>
    public HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string PasswordHint = "";
    public List<string> Notes = new List<string>(), Links = new List<string>(), PluginWarnings = new List<string>();
    public Dictionary<string, string> Skipped = new Dictionary<string, string>();
    public Dictionary<string, string> Restricted = new Dictionary<string, string>();
    /// <summary>
    /// Destination path mapped to the Stamp taken right after copying; Undo deletes only files
    /// whose Stamp still matches.
    /// </summary>
    public Dictionary<string, string> Installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders that did not exist before Install created them; CleanDirs removes them.
    /// </summary>
    HashSet<string> NewDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    static readonly Regex Block = new Regex(@"(?i)\.(exe|com|scr|bat|cmd|js|jse|vbs|ps1|msi|hta|url|lnk|reg|sys|cpl|chm|wsf|pif|scf|iso)$");
    string password;
    public string ActiveFile;
    /// <summary>
    /// When set, only entries in this set are installed and the rest are skipped with SkipReason.
    /// </summary>
    public HashSet<string> Approved;
    public bool Old;
    public bool Modern;
    public bool Only64;
    public static string[] Kinds = { "路線", "車両", "共通素材", "路線と車両" };

    public class PasswordNeeded : IOException
    {
        public readonly string Hint;
        public PasswordNeeded(string hint)
            : base("パスワードを確認してください。") { Hint = hint; }
    }
    /// <summary>
    /// Checks run in the same order as Install's conflict test, so an existing target wins over the
    /// extension checks, and a path that doesn't match Block can only have been skipped for missing
    /// approval. Example: "x.bat" returns the message with ".bat"; an unapproved "a.dll" returns
    /// the not-selected message.
    /// </summary>
    public static string SkipReason(string path)
    {
        if (File.Exists(path) || Directory.Exists(path)) return "同じ名前のものがあるため、元のファイルを残します。";
        if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "安全のため、アプリ（.exe）は自動でインストールしません。";
        if (!Block.IsMatch(path)) return "確認画面で選ばれていません。";
        return "安全のため、この形式（" + Path.GetExtension(path) + "）は自動でインストールしません。";
    }
    public class Conflict : IOException
    {
        public Dictionary<string, string> Reasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names that are too long or hold control characters, U+FFFD or U+202E are rejected. Each
    /// segment is rejected if it is empty (so leading, trailing or doubled backslashes fail), ends
    /// in a dot or space, holds an invalid file-name character, is a reserved device name with or
    /// without an extension, or has a tilde followed by a digit. Example: "data\con.txt" fails on
    /// "con.".
    /// </summary>
    static void CheckName(string name)
    {
        if (name.Length > 230 ||
            name.Any(c => char.IsControl(c) || c == '\uFFFD' || c == '\u202E'))
            throw new InvalidDataException("ファイル名を確認してください。");
        foreach (string seg in name.Split('\\'))
            if (seg == "" || seg.EndsWith(".") || seg.EndsWith(" ") || seg.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(seg, @"(?i)^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\.|$)") ||
                (seg.Contains("~") && Regex.IsMatch(seg, @"~\d")))
                throw new InvalidDataException("安全でないパスを拒否しました。" + name);
    }

    /// <summary>
    /// Hashes from the stream's current position; callers pass freshly opened streams. The hex
    /// digits carry no dashes, so Install can compare with Hash as a plain string.
    /// </summary>
    static string Digest(Stream f)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
    }

    /// <summary>
    /// Runs 7za (chosen by OS bitness) with the archive type taken from the extension, and zip
    /// names read as code page 932. The "--" ends the switches, so FileName can't be read as a
    /// switch. Standard output is buffered in memory up to max bytes. Exceeding that throws, and
    /// the finally block kills the process.
    /// </summary>
    byte[] Run(string command, string options, int max)
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = Path.Combine(dir, Environment.Is64BitOperatingSystem ? "7za.exe" : "7za32.exe"),
            Arguments = command + " -sccUTF-8 -scsUTF-8 -bsp0 -bse2 -spd " +
                (FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "-tzip -mcp=932 " : "-t7z ") +
                options + " -- \"" + FileName + "\"",
            UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardInput = true, RedirectStandardError = true,
            CreateNoWindow = true, WorkingDirectory = dir
        };
        using (var p = System.Diagnostics.Process.Start(psi))
        {
            try
            {
                using (var hold = new MemoryStream())
                {
                    var errors = new StringBuilder();
                    // Standard error is read asynchronously and kept to about 8192 characters, so
                    // that reading it can't block the process while stdout is read.
                    p.ErrorDataReceived += (_, e) => { if (errors.Length < 8192) errors.AppendLine(e.Data); };
                    p.BeginErrorReadLine();
                    // With no password the bytes are just a newline; a write error from a process
                    // that doesn't read stdin is ignored.
                    var pass = Encoding.UTF8.GetBytes(password + "\n");
                    try { p.StandardInput.BaseStream.Write(pass, 0, pass.Length); p.StandardInput.Close(); }
                    catch (IOException) { /* データが不要な場合 */ }
                    var buf = new byte[32768]; int r;
                    while ((r = p.StandardOutput.BaseStream.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (hold.Length + r > max) throw new InvalidDataException("調査上限を超えています。");
                        hold.Write(buf, 0, r);
                    }
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        // Password wording in stderr, or any encrypted entry during a test run,
                        // becomes PasswordNeeded carrying the readme hint; an extraction with -snz
                        // that fails gets the disk-space message; everything else is reported as a
                        // corrupt file.
                        if (Regex.IsMatch(errors.ToString(), @"(?i)password|encrypted") ||
                            Encrypted && command == "t")
                            throw new PasswordNeeded(PasswordHint);
                        if (command == "x" && options.Contains("-snz"))
                            throw new IOException("展開できません。空き容量を確認してください。");
                        throw new InvalidDataException("このファイルは壊れているようです。もう一度ダウンロードしてください。");
                    }
                    return hold.ToArray();
                }
            }
            finally { if (!p.HasExited) p.Kill(); }
        }
    }

    public static Package Inspect(string path, string pass)
    {
        if (!Regex.IsMatch(path, @"(?i)\.(zip|7z)$")) throw new InvalidDataException("zipまたは7zを選んでください。");
        var pkg = new Package { FileName = Path.GetFullPath(path), password = pass };
        using (var src = File.OpenRead(pkg.FileName))
        {
            pkg.Hash = Digest(src);
            // Strict UTF-8 decoding makes invalid bytes throw instead of turning into replacement
            // characters; -slt prints a "Key = value" block per entry.
            string list = new UTF8Encoding(false, true).GetString(pkg.Run("l", "-slt -ba", 64 * 1024 * 1024)).Replace("\r", "");
            long total = 0;
            // Each match is one entry: its Path line plus the attribute lines up to the next "Path
            // = " or the end.
            foreach (Match r in Regex.Matches(list, @"(?ms)^Path = ([^\n]*)\n(.*?)(?=^Path = |\z)"))
            {
                string n = r.Groups[1].Value.Replace('/', '\\'), a = r.Groups[2].Value;
                CheckName(n);
                if (Regex.IsMatch(a, @"(?im)^(Symbolic Link|Hard Link|Alternate Stream) = .+|^Attributes = .*l[rwx-]{9}"))
                    throw new InvalidDataException("リンクはインストールできません。");
                // Folders are skipped; only files are sized and counted.
                if (!Regex.IsMatch(a, @"(?m)^Folder = \+|^Attributes = D"))
                {
                    long size = long.Parse(Regex.Match(a, @"(?m)^Size = (\d+)$").Groups[1].Value);
                    // Size is added to total before comparing, and the count is checked before
                    // Add, so at most 100000 entries are kept.
                    if (size > Limit || (total += size) > Limit || pkg.Entries.Count >= 100000)
                        throw new InvalidDataException("8GBまたは10万件を超えています。");
                    pkg.Entries.Add(n, size);
                    if (Regex.IsMatch(a, @"(?m)^Encrypted = \+")) pkg.Protected.Add(n);
                }
            }
            if (pkg.Entries.Count == 0) throw new InvalidDataException("対象ファイルがありません。");
            var names = pkg.Entries.Keys.ToList();
            // Notes are read before the test run so that a hint from an unencrypted readme is
            // already in PasswordHint when PasswordNeeded is thrown.
            pkg.ReadNotes(names);
            pkg.Run("t", "-bso0", 64 * 1024);
            // Each distinct path up to and including the first "Scenarios\" folder is a route
            // root.
            var roots = names.Select(n => Regex.Match(n, @"(?i)^(?:.*?\\)?Scenarios\\").Value).Where(s => s != "")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            pkg.Prefixes.AddRange(roots);
            // Walks up from the first entry's folder, adding each ancestor that prefixes every
            // name, deepest first. Example: "P\D\a.txt" and "P\D\b\c.x" add "P\D\" and then "P\".
            for (string d = Path.GetDirectoryName(names[0]); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
            {
                string prefix = d + "\\";
                if (names.All(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) && !pkg.Prefixes.Contains(prefix))
                    pkg.Prefixes.Add(prefix);
            }
            pkg.Prefixes.Add(All);
            // With no route roots, reversing puts All first and then the shallowest prefix: [All,
            // "P\", "P\D\"].
            if (roots.Count == 0) pkg.Prefixes.Reverse();
            // Up to 40 text files under 256 KiB, shallowest first; at equal depth, paths naming
            // vehicle or scenario come first.
            var sample = names.Where(n => n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && pkg.Entries[n] < 262144)
                .OrderBy(n => n.Count(c => c == '\\')).ThenBy(n => Regex.IsMatch(n, "(?i)vehicle|scenario") ? 0 : 1).Take(40).ToList();
            bool route = false, train = false, sampleTitle = false;
            if (sample.Count > 0)
            {
                // All samples are extracted in one call, concatenated on stdout.
                byte[] bytes = pkg.Run("x", "-so " + string.Join(" ", sample.Select(n => "\"-i!" + n + "\"")), 12 * 1024 * 1024);
                string text = Encoding.UTF8.GetString(bytes);
                pkg.Guess(text);
                if (Regex.IsMatch(text, @"(?im)^\s*Ats(32|64)?\s*=")) pkg.ProbePlugins(sample);
                // The title is matched against both the UTF-8 and the code page 932 decodings,
                // since samples may use either.
                sampleTitle = Regex.IsMatch(text + "\n" + Encoding.GetEncoding(932).GetString(bytes), @"(?im)^\s*title\s*=.*(sample|素材集サンプル|サンプルシナリオ)");
                route = Regex.IsMatch(text, @"(?i)bvets\s+scenario") && Regex.IsMatch(text, @"(?im)^\s*route\s*=") &&
                        Regex.IsMatch(text, @"(?im)^\s*vehicle\s*=");
                train = Regex.IsMatch(text, @"(?i)bvets\s+vehicle\s+\d+\.\d+") && Regex.IsMatch(text, @"(?im)^\s*panel\s*=");
            }
            bool vehicleNames = names.Any(n => Regex.IsMatch(n, @"(?i)(^|\\)(vehicle|panel)[^\\]*\.txt$"));
            bool assets = names.Any(n => Regex.IsMatch(n, @"(?i)\\(structures?|objects?|sounds?|common|signals?)\\|\.(x|wav|dds)$"));
            // A detected route with no Scenarios roots gets its deepest common prefix as the
            // default: [All, "P\", "P\D\"] becomes ["P\D\", All, "P\"].
            if (route && roots.Count == 0 && pkg.Prefixes.Count > 1)
            {
                string last = pkg.Prefixes.Last();
                pkg.Prefixes.Remove(last);
                pkg.Prefixes.Insert(0, last);
            }
            // A route sample that ships assets without a train counts as shared assets; route plus
            // train is both; otherwise train or vehicle-like names mean rolling stock, assets
            // alone mean shared assets, else unknown.
            pkg.Kind = route && sampleTitle && assets && !train ? Kinds[2] : route ? (train ? Kinds[3] : Kinds[0])
                : train || vehicleNames ? Kinds[1] : assets ? Kinds[2] : "判定不能";
            pkg.Confidence = roots.Count > 1 ? "複数の候補" : sampleTitle ? "中" : route || train ? "高" : vehicleNames || assets ? "中" : "低";
            // Several routes replace the list, so All is no longer offered, and the Confidence
            // value set above makes Multiple true.
            if (roots.Count > 1) pkg.Prefixes = roots; // 複数の路線があるときはその中から選ばせる
        }
        return pkg;
    }

    /// <summary>
    /// Maps each entry under the prefix to a full destination path. The stripped remainder is
    /// checked again, and any destination that Safe.Under does not accept under root aborts the
    /// whole plan.
    /// </summary>
    public Dictionary<string, string> Plan(string root, string prefix)
    {
        // 除去対象は調査時に求めた候補の1つだけ
        if (!Prefixes.Contains(prefix)) throw new InvalidOperationException("階層を選んでください。");
        var plan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in Entries.Keys)
        {
            if (prefix != All && !n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rel = prefix == All ? n : n.Substring(prefix.Length);
            CheckName(rel);
            string dest = Path.GetFullPath(Path.Combine(root, rel));
            if (!Safe.Under(root, dest)) throw new InvalidDataException();
            plan.Add(n, dest);
        }
        return plan;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateFile(string file, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool DeleteFile(string path);
    public static bool Zone(string file)
    {
        // Success opening the named alternate stream means the mark exists; the handle is closed
        // at once.
        IntPtr h = CreateFile(file + ":Zone.Identifier", 0, 7, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (h == new IntPtr(-1))
        {
            // ない、または開くだけの権限がないときだけ「元からない」とみなす
            int err = Marshal.GetLastWin32Error();
            // Only these error codes count as no mark; any other failure throws so that an unknown
            // state is never reported as unrestricted.
            if (err == 2 || err == 3 || err == 123 || err == 50) return false;
            throw new IOException("制限の状態を確認できません。ファイルの使用状況を確認してください。");
        }
        CloseHandle(h);
        return true;
    }

    public bool Multiple { get { return Confidence == "複数の候補"; } }
    /// <summary>
    /// Only possible with no route roots, since All comes first only after the reversal in Inspect.
    /// </summary>
    public bool AskDepth { get { return Prefixes[0] == All && Prefixes.Count > 1 && Kind == "判定不能"; } }

    public void Install(string root, string prefix, string kind, Action<string> log,
        Action<int, int> progress = null, Func<bool> cancel = null, bool unblock = false)
    {
        // Every target is checked before anything is extracted. Existing targets, blocked
        // extensions and unapproved entries are collected as reasons, logged, removed from the
        // plan, and stored in Skipped.
        if (!Kinds.Contains(kind)) throw new InvalidOperationException("種別を選んでください。");
        Safe.Plain(root);
        Dictionary<string, string> plan = Plan(root, prefix);
        ActiveFile = null;
        Leftovers.Clear();
        var conflicts = new Conflict();
        foreach (var kv in plan)
        {
            if (cancel != null && cancel()) throw new OperationCanceledException();
            ActiveFile = kv.Key;
            Safe.Plain(kv.Value);
            if (File.Exists(kv.Value) || Directory.Exists(kv.Value)) conflicts.Reasons[kv.Key] = "同じ名前のファイルがあります。先に別の場所へ移してください。";
            else if (Block.IsMatch(kv.Value) || Approved != null && !Approved.Contains(kv.Key)) conflicts.Reasons[kv.Key] = SkipReason(kv.Value);
        }
        ActiveFile = null;
        Skipped = conflicts.Reasons;
        foreach (var kv in Skipped) { log(kv.Key + " " + kv.Value); plan.Remove(kv.Key); }
        // If nothing is left to install, the collected reasons are thrown as a Conflict.
        if (plan.Count == 0) throw conflicts;
        if (progress != null) progress(0, plan.Count);
        log("内容を確認 " + Path.GetFileName(FileName) + " ／ 種別 " + kind + " ／ " + prefix + " → " + root);
        string tmp = Path.Combine(Path.GetTempPath(), "BVENavi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        var placed = new List<string>();
        try
        {
            using (var src = File.OpenRead(FileName))
            {
                if (Hash != Digest(src)) throw new IOException("調査後に変更されました。");  // 記録と調査のあいだに変わっていないか
                // The whole archive is extracted once to the temp folder, and each file is then
                // copied from there.
                Run("x", "-y -aos -bb0 -bso0 -snz \"-o" + tmp + "\"", 1048576);
            }
            int installed = 0, withoutZone = 0, dll = 0, keptZone = 0;
            foreach (var kv in plan)
            {
                if (cancel != null && cancel()) throw new OperationCanceledException();
                ActiveFile = kv.Key;
                if (progress != null) progress(placed.Count + 1, plan.Count);
                string from = Path.Combine(tmp, kv.Key);
                Safe.Plain(from);
                // A length that differs from the listing aborts and triggers the rollback below.
                if (new FileInfo(from).Length != Entries[kv.Key]) throw new IOException("展開内容の不一致 " + kv.Key);
                string to = kv.Value; Safe.Plain(to);
                // Missing ancestors are recorded before creating them, so rollback and Undo remove
                // only folders this install made.
                for (string d = Path.GetDirectoryName(to); d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) NewDirs.Add(d);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                // Without overwrite, a file that appeared after the conflict check makes the copy
                // throw instead of being replaced.
                File.Copy(from, to, false);
                placed.Add(to);
                if (to.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) dll++;
                // Removal is confirmed by a second Zone call; a file whose mark stays is still
                // installed and stamped but listed in Restricted.
                if (Zone(to))
                {
                    if (!unblock) keptZone++;
                    else if (!DeleteFile(to + ":Zone.Identifier") || Zone(to))
                    {
                        // 読み取り専用など権限の問題で残ったら、成功したように見せない
                        string why = "インターネットから入手したファイルの制限を外せませんでした。配布元に確認してください。";
                        Restricted.Add(to, why);
                        log(to + " " + why);
                    }
                    else installed++;
                }
                else withoutZone++;
                // The stamp is taken after mark handling, so Undo compares against the final
                // state.
                Installed.Add(to, Stamp(to));
            }
            if (cancel != null && cancel()) throw new OperationCanceledException();
            log("インストールしました " + kind + " " + placed.Count + "件 → " + root + " ｜ 除去階層 " + prefix);
            log(unblock
                ? "Zone.Identifier 削除・再確認 " + installed + "件 ／ 元からなし " + withoutZone + "件 ／ DLLを含む " + dll + "件 ／ 制限が残ったもの " + Restricted.Count + "件"
                : "Zone.Identifier 削除しない ／ 維持 " + keptZone + "件 ／ 元からなし " + withoutZone + "件");
        }
        catch
        {
            // Rollback deletes each copied file; files that can't be deleted go to Leftovers.
            // Installed and Restricted are cleared so that Undo and a retry ignore this attempt.
            foreach (string f in placed)
            {
                try { File.Delete(f); }
                catch { Leftovers.Add(f); log("残ったファイル " + f); }
            }
            Installed.Clear();
            Restricted.Clear();
            CleanDirs();
            throw;
        }
        finally
        {
            password = null; // メモリに残るパスワードをできるだけ早く消す
            // The temp folder is removed on success and on failure alike; a failure to remove it
            // is only logged.
            try { Directory.Delete(tmp, true); }
            catch { log("一時フォルダを確認してください。" + tmp); }
        }
    }

    bool Encrypted { get { return Protected.Count > 0; } }

    /// <summary>
    /// Returns an empty string when there is no warning for target version v.
    /// </summary>
    public string Compatibility(int v)
    {
        if (v == 6 && Old)
            return Modern ? "BVE 5向けのデータも含まれるようです。" : "BVE 5向けのようです。BVE 6では使えない場合があります。";
        if (v == 5 && Only64) return "BVE 6向けのようです。BVE 5で使えるか配布元に確認してください。";
        return "";
    }

    void Guess(string sample)
    {
        // Old matches format headers 0.x or 1.x and Modern matches 2.x; both can be true for mixed
        // data.
        Old = Regex.IsMatch(sample, @"(?i)BveTs\s+(Scenario|Vehicle)\s+[01]\.");
        Modern = Regex.IsMatch(sample, @"(?i)BveTs\s+(Scenario|Vehicle)\s+2\.");
        // 実際のキーは制御ファイルに行頭から書くため、その形で確認する
        Only64 = Regex.IsMatch(sample, @"(?im)^\s*ats64\s*=\s*\S") && !Regex.IsMatch(sample, @"(?im)^\s*ats(32)?\s*=\s*\S");
    }
    /// <summary>
    /// Checks up to 6 sampled vehicle-like files. Each plugin path is resolved from the file's
    /// folder against a virtual root, so paths that climb outside are dropped. Example:
    /// "Train\vehicle.txt" with "Ats64 = ..\Plugins\a.dll" gives key "Plugins\a.dll". That file is
    /// extracted and its bitness compared with the key's suffix; a result of 0 gives no warning.
    /// </summary>
    void ProbePlugins(List<string> names)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in names.Where(x => Regex.IsMatch(x, @"(?i)vehicle|formation|train|編成")).Take(6))
        {
            string text = Decode(Run("x", "-so \"-i!" + n + "\"", 256 * 1024));
            if (!Regex.IsMatch(text, @"(?i)BveTs\s+Vehicle\s+\d")) continue;
            foreach (Match m in Regex.Matches(text, @"(?im)^[ \t]*(Ats32|Ats64|Ats)[ \t]*=[ \t]*([^;#\r\n]+)"))
            {
                string name = m.Groups[2].Value.Trim();
                if (Path.IsPathRooted(name) || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || name.Contains(":")) continue;
                string root = Path.Combine(Path.GetTempPath(), "NaviVirtualRoot"); // 仮想のルート。展開はしない
                string full = Path.GetFullPath(Path.Combine(root, Path.GetDirectoryName(n), name));
                if (!Safe.Under(root, full)) continue;
                string key = full.Substring(root.Length + 1);
                // Only listed files up to 8 MiB are read, and each file and key pair is read once.
                if (!Entries.ContainsKey(key) || Entries[key] > 8 * 1024 * 1024 || !seen.Add(key + m.Groups[1].Value)) continue;
                byte[] data = Run("x", "-so \"-i!" + key + "\"", 8 * 1024 * 1024);
                int want = m.Groups[1].Value.EndsWith("64") ? 64 : 32;
                using (var ms = new MemoryStream(data))
                {
                    int bits = Audit.Bits(ms);
                    if (bits != 0 && bits != want) PluginWarnings.Add(
                        m.Groups[1].Value + " は" + want + "ビット用ですが、" + Path.GetFileName(key) + " は" + bits + "ビットです。" +
                        want + "ビット版を確認してください。");
                }
            }
        }
    }
    static string Decode(byte[] bytes)
    {
        // Strict UTF-8 first; any invalid byte falls back to code page 932.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return Encoding.GetEncoding(932).GetString(bytes); }
    }
    void ReadNotes(List<string> names)
    {
        // Up to 6 readme-like files under 512 KiB, with unencrypted ones first because false sorts
        // before true.
        foreach (string n in names
            .Where(n => Entries[n] < 512 * 1024 && Regex.IsMatch(Path.GetFileName(n), @"(?i)(read[ _-]?me|説明|必読|はじめに|お読み|とりせつ|案内|使い方).*\.(txt|md)$"))
            .OrderBy(n => Protected.Contains(n)).Take(6))
        {
            if (Protected.Contains(n) && string.IsNullOrEmpty(password)) continue;
            string text = Decode(Run("x", "-so \"-i!" + n + "\"", 512 * 1024));
            foreach (string line in text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && x.Length < 400))
            {
                Match m = Regex.Match(line, @"(?i)(?:password|パスワード|解凍パス)\s*[:：=]\s*(\S{1,80})");
                // Password lines set the hint and are not kept as notes; the last such line wins.
                if (m.Success) { PasswordHint = m.Groups[1].Value; continue; }
                if (Notes.Count < 8 && Regex.IsMatch(line, @"必須|必要|別途|推奨|描画距離|別配布|別に入手")) Notes.Add(line);
                foreach (Match mm in Regex.Matches(line, @"https?://[a-zA-Z0-9:/._?&=%+#~-]+"))
                {
                    Uri u;
                    // Keeps at most 5 distinct links and drops those with user info or a loopback
                    // host.
                    if (Links.Count < 5 && Uri.TryCreate(mm.Value, UriKind.Absolute, out u) && u.UserInfo == "" && !u.IsLoopback && !Links.Contains(u.AbsoluteUri))
                        Links.Add(u.AbsoluteUri);
                }
            }
        }
    }
    void CleanDirs()
    {
        // Longest paths first, so children go before parents; the non-recursive delete leaves any
        // folder that still holds files.
        foreach (string d in NewDirs.OrderByDescending(x => x.Length))
        {
            try { Safe.Plain(d); Directory.Delete(d, false); }
            catch (IOException) { /* 中身が残っている、または安全でないため触れない */ }
            catch (UnauthorizedAccessException) { }
        }
        NewDirs.Clear();
    }
    /// <summary>
    /// Creation and write times, attributes, mark presence and content hash together; any change
    /// makes Undo keep the file.
    /// </summary>
    static string Stamp(string file)
    {
        var fi = new FileInfo(file);
        using (var f = File.OpenRead(file))
            return fi.CreationTimeUtc.Ticks + "/" + fi.LastWriteTimeUtc.Ticks + "/" + fi.Attributes + "/" + Zone(file) + "/" + Digest(f);
    }
    public List<string> Undo(Action<string> log)
    {
        var remaining = new List<string>();
        // Iterates over a copy because entries are removed inside the loop. A file that fails to
        // delete stays in Installed, so a later Undo can try again.
        foreach (var kv in Installed.ToArray())
        {
            try
            {
                Safe.Plain(kv.Key);
                if (!File.Exists(kv.Key)) { Installed.Remove(kv.Key); continue; }
                if (Stamp(kv.Key) != kv.Value) { remaining.Add(kv.Key + "　変更されたため残しました。"); continue; }
                File.Delete(kv.Key);
                Installed.Remove(kv.Key);
            }
            catch (Exception) { remaining.Add(kv.Key + "　使用中の可能性があります。閉じてください。"); }
        }
        CleanDirs();
        log("今回のデータを戻しました。残したファイル " + remaining.Count + "件\n" + string.Join("\n", remaining));
        return remaining;
    }

    /// <summary>
    /// The same block and existence test as Install, without the Approved filter.
    /// </summary>
    public bool Allowed(string dest) { return !Block.IsMatch(dest) && !File.Exists(dest) && !Directory.Exists(dest); }
}
