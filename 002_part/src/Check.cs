/*
 * Runs the PC diagnostics and persists the app's paths under SettingsFolder. Run passes each probe
 * through a shared add helper that turns the probe's string into one four-column row. The probes
 * draw on WMI, the registry, native Direct3D and memory calls, and the simulator's preference
 * file. SaveRoot writes the scenario folder to Scenarios.txt and also sets Root, and ReadRoot
 * reads it back. The executable is kept in one file per major version, and BveVersion vets every
 * path that RememberBve stores or SavedBve returns.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>起動診断とシナリオフォルダの設定を扱います。</summary>
internal static class Check
{
	/// <summary>Windows標準のシナリオフォルダです。</summary>
	public static readonly string DefaultRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BveTs", "Scenarios");
	/// <summary>開くシナリオを見つけるフォルダです。初期値はWindows標準のシナリオフォルダです。</summary>
	public static string Root = DefaultRoot;
	/// <summary>変更設定を保存するフォルダの格納先です。</summary>
	internal static string SettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BVE Navi");
	[DllImport("d3d9.dll")]
	private static extern IntPtr Direct3DCreate9(uint version);
	[DllImport("kernel32.dll")]
	private static extern bool GetPhysicallyInstalledSystemMemory(out ulong kb);
	[DllImport("kernel32.dll")]
	private static extern bool GlobalMemoryStatusEx([In][Out] byte[] data);
	private static string RootFile
	{
		get
		{
			return Path.Combine(SettingsFolder, "Scenarios.txt");
		}
	}
	/// <summary>変更してある場合に、シナリオフォルダの絶対パスを返します。</summary>
	/// <returns>保存されたシナリオフォルダの絶対パスを返します。未設定または無効な場合はWindows標準のシナリオフォルダを返します。</returns>
	public static string ReadRoot()
	{
		if (!File.Exists(RootFile))
		{
			return DefaultRoot;
		}
		var f = File.ReadAllText(RootFile).Trim();
		// Only a rooted path with a parent is accepted, so a drive root like C:\ or relative text
		// falls back to DefaultRoot; whether the folder still exists is not checked here.
		return Path.IsPathRooted(f) && Path.GetDirectoryName(f) != null ? f : DefaultRoot;
	}
	/// <summary>開くフォルダの設定を保存します。</summary>
	/// <param name="folder">シナリオフォルダに指定する絶対パスです。新規に設定できます。</param>
	public static void SaveRoot(string folder)
	{
		// Trimming trailing backslashes lets the length check reject drive roots: D:\ becomes D:,
		// length 2, and throws IOException like a missing folder.
		var full = Path.GetFullPath(folder).TrimEnd('\\');
		if (full.Length < 4 || !Directory.Exists(full))
		{
			throw new IOException();
		}
		// Throws InvalidDataException if the folder or any of its parents is a link.
		Safe.Plain(full);
		// A readability probe whose result is discarded: an unreadable folder throws here, before
		// the file or Root changes.
		Directory.GetFileSystemEntries(full, "*", SearchOption.TopDirectoryOnly);
		Directory.CreateDirectory(SettingsFolder);
		File.WriteAllText(RootFile, full);
		Root = full;
	}
	/// <summary>WMIからOSやGPUの情報を取得します。</summary>
	/// <param name="cls">取得対象のWMIクラス名です。</param>
	/// <param name="field">取得するプロパティ名です。</param>
	/// <returns>取得結果を返します。取得できなかった場合は空文字列を返します。</returns>
	private static string Wmi(string cls, string field)
	{
		// Each instance adds one trimmed value, comma-joined; with no instances the result is
		// empty, which Gpu treats as a miss.
		using (var searcher = new ManagementObjectSearcher("SELECT " + field + " FROM Win32_" + cls))
		using (var results = searcher.Get())
		{
			return string.Join(", ", results.Cast<ManagementObject>().Select(r => Convert.ToString(r[field]).Trim()));
		}
	}
	/// <summary>搭載メモリを取得できない環境で、OSから見えているメモリ量を返します。</summary>
	/// <returns>使用可能なメモリ量をGBで返します。</returns>
	private static double UsableMemory()
	{
		// Sized as the 64-byte MEMORYSTATUSEX, whose leading length field must be set before the
		// call.
		var m = new byte[64];
		m[0] = 64;
		if (!GlobalMemoryStatusEx(m))
		{
			throw new IOException();
		}
		// The 8-byte value at offset 8 is divided by 2^30, so 17179869184 bytes gives 16.0 GB.
		return BitConverter.ToUInt64(m, 8) / 1073741824.0;
	}
	/// <summary>Windowsのビルド番号からWindowsの名称を返します。</summary>
	/// <returns>Windowsの名称とビルド番号を含む文字列を返します。</returns>
	private static string WindowsName()
	{
		var b = Convert.ToInt32(Key("Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber"));
		// Build 22000 and up is 11, 10240 and up is 10, and only exactly 9600 is 8.1; build 19045
		// on 64-bit gives Windows 10 ／ 64 bit ／ 19045. A missing build converts to 0 and gives 不明.
		return "Windows " + (b >= 22000 ? "11" : b >= 10240 ? "10" : b == 9600 ? "8.1" : "不明") + " ／ " + (Environment.Is64BitOperatingSystem ? "64" : "32") + " bit ／ " + b;
	}
	/// <summary>現在のGPU名を取得します。</summary>
	/// <returns>Windows管理機能から取得したGPU名を返します。</returns>
	private static string Gpu()
	{
		try
		{
			var n = Wmi("VideoController", "Name");
			if (n != "")
			{
				return n;
			}
		}
		catch
		{
		}
		using (var root = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}"))
		{
			var names = new List<string>();
			// Registry fallback: each four-digit subkey contributes its DriverDesc, and names
			// repeated across subkeys are listed once.
			foreach (var key in root.GetSubKeyNames().Where(x => Regex.IsMatch(x, "^\\d{4}$")))
			{
				using (var child = root.OpenSubKey(key))
				{
					if (child != null && child.GetValue("DriverDesc") != null)
					{
						names.Add((string)child.GetValue("DriverDesc"));
					}
				}
			}
			return string.Join(" / ", names.Distinct());
		}
	}
	/// <summary>インストール先のレジストリ値を取得します。</summary>
	/// <param name="path">Software配下の対象キー名です。</param>
	/// <param name="name">取得する値の名前です。</param>
	/// <returns>レジストリの値を返します。取得できない場合はnullを返します。</returns>
	private static object Key(string path, string name)
	{
		// Yields null for a missing key or value; the callers' Convert calls turn that into an
		// empty string or 0.
		return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + path, name, null);
	}
	/// <summary>推奨環境の詳細テーブルを返します。</summary>
	/// <param name="major">対象BVEの主バージョンです。</param>
	/// <param name="setupOnly">セットアップ向けの項目のみ確認する場合は<c>true</c>を指定します。</param>
	/// <returns>確認状態、項目、現在値、対策の4列を持つ行の一覧を返します。</returns>
	public static List<string[]> Run(int major = 6, bool setupOnly = false)
	{
		// Major 6 demands 64-bit Windows and CPU, the d3dx9 DLL in the native system folder, .NET
		// 4.8 and the x64 Visual C++ runtime. Other majors check .NET 3.5 instead, and on 64-bit
		// Windows they look in the 32-bit system folder.
		var win10 = major == 6;
		var rows = new List<string[]>();
		// Rows are status, label, value, advice. A match gives ○ and no advice; a failing empty
		// value gives × shown as 未検出, and any other failure gives △. A throwing probe or test
		// gives △ with 確認できません. For example, 4.00 GB of memory fails the 8 GB test and yields △.
		Action<string, Func<string>, Func<string, bool>, string> add = delegate(string label, Func<string> get, Func<string, bool> ok, string next)
		{
			try
			{
				var v = get();
				var match = ok(v);
				rows.Add(new string[] { match ? "○" : v == "" ? "×" : "△", label, v == "" ? "未検出" : v, match ? "" : next });
			}
			catch
			{
				rows.Add(new string[] { "△", label, "確認できません", next });
			}
		};
		// setupOnly keeps just the runtime rows and the location row, and returns before the
		// folder rows: three or four rows instead of eleven or twelve.
		if (!setupOnly)
		{
			add("Windows", WindowsName, v => (!win10 || Environment.Is64BitOperatingSystem) && Regex.IsMatch(v, "^Windows (10|11|8\\.1) "), (win10 ? "64ビット版" : "") + "Windows 10・11または8.1を確認してください。");
			add("CPU", delegate
			{
				return Convert.ToString(Registry.GetValue("HKEY_LOCAL_MACHINE\\HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "ProcessorNameString", null)).Trim();
			}, v => v.Length > 0 && (!win10 || Environment.Is64BitOperatingSystem), "64ビット対応CPUか確認してください。");
			add("メモリ", delegate
			{
				ulong kb;
				// Installed memory comes in KB, so 16777216 KB / 1048576 = 16.00 GB; if that call
				// fails, the OS-visible amount is used. The test parses the number before the
				// space.
				return (GetPhysicallyInstalledSystemMemory(out kb) ? kb / 1048576.0 : UsableMemory()).ToString("F2") + " GB";
			}, v => double.Parse(v.Split(' ')[0]) >= 8, "物理メモリの搭載量が8GB以上か確認してください。");
			// Names containing Basic, 基本 or Remote, in any case, count as lacking a usable driver.
			add("GPU", Gpu, v => v != "" && !Regex.IsMatch(v, "Basic|基本|Remote", RegexOptions.IgnoreCase), "GPUのドライバーとDirectX 9.0c対応を確認してください。");
			add("DirectX", delegate
			{
				var d = Direct3DCreate9(32);
				if (d == IntPtr.Zero)
				{
					return "";
				}
				Marshal.Release(d);
				return "Direct3D 9 初期化成功";
			}, v => v != "", "グラフィックスドライバーを更新してください。");
		}
		add("DirectXランタイム", delegate
		{
			var file = win10 || !Environment.Is64BitOperatingSystem ? Environment.SystemDirectory : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
			return File.Exists(Path.Combine(file, "d3dx9_43.dll")) ? "d3dx9_43.dll" : "";
		}, v => v != "", "DirectX End-User Runtimeをインストールしてください。");
		if (!win10)
		{
			add(".NET Framework 3.5", delegate
			{
				return Convert.ToString(Key("Microsoft\\NET Framework Setup\\NDP\\v3.5", "Install")) == "1" ? "有効" : "";
			}, v => v != "", "Windowsの機能で.NET Framework 3.5を有効にしてください。");
		}
		else
		{
			add(".NET Framework 4.8", delegate
			{
				return Convert.ToInt32(Key("Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release")) >= 528040 ? "4.8以上" : "";
			}, v => v != "", ".NET Framework 4.8をインストールしてください。");
		}
		if (win10)
		{
			add("Visual C++ x64", delegate
			{
				return Convert.ToString(Key("Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64", "Version"));
			}, v => v != "", "BVE 6同梱のVC_redist.x64をインストールしてください。");
		}
		if (!setupOnly)
		{
			add("BVEの初期設定", delegate
			{
				// Points to the Settings folder beside Scenarios under the BveTs documents folder,
				// with the file name picked by major version.
				string file = Path.Combine(Path.GetDirectoryName(DefaultRoot), "Settings", win10 ? "BveTs6.Preferences.xml" : "Preferences.xml");
				if (!File.Exists(file) || new FileInfo(file).Length > 1048576)
				{
					return "";
				}
				var settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Prohibit;
				settings.XmlResolver = null;
				using (var reader = XmlReader.Create(file, settings))
				{
					// Only the first DrawDistance is read; a positive integer passes, while a
					// non-integer throws and becomes △ through add.
					return reader.ReadToFollowing("DrawDistance") && reader.ReadElementContentAsInt() > 0 ? "描画距離を確認しました" : "";
				}
			}, v => v != "", "BVEを一度ひらき、設定画面で描画距離を確認してください。");
		}
		add("BVE Trainsim", () => FindBve(major), v => v != "", "別の場所も確認し、未導入ならBVE Trainsim " + major + "をインストールしてください。");
		if (setupOnly)
		{
			return rows;
		}
		add("BveTs", delegate
		{
			return Directory.Exists(Path.GetDirectoryName(DefaultRoot)) ? Path.GetDirectoryName(DefaultRoot) : "";
		}, v => v != "", "BVEを一度開いてください。");
		add("Scenarios", () => Directory.Exists(Root) ? Root : "", v => v != "", "シナリオフォルダを選んでください。");
		return rows;
	}
	/// <summary>BVE本体を記憶するファイルを返します。</summary>
	/// <param name="major">対象BVEの主バージョンです。</param>
	/// <returns>本体の絶対パスを保存するファイルの絶対パスを返します。</returns>
	internal static string LocationFile(int major)
	{
		return Path.Combine(SettingsFolder, "BVE" + major + ".txt");
	}
	/// <summary>指定したファイルが公式BVE Trainsimの実行ファイルかを確認します。</summary>
	/// <param name="path">確認する実行ファイルの絶対パスです。</param>
	/// <returns><c>BveTs6</c>または<c>BveTs5.8</c>以降の5系の場合は主バージョンを返します。それ以外は0を返します。</returns>
	public static int BveVersion(string path)
	{
		try
		{
			// Anything but an existing drive-letter path whose file name is BveTs.exe, in any
			// case, is rejected before version data is read.
			if (String.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, "^[a-zA-Z]:[\\\\/]") || !String.Equals(Path.GetFileName(path), "BveTs.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
			{
				return 0;
			}
			var v = FileVersionInfo.GetVersionInfo(path);
			if (!String.Equals(v.ProductName, "BVE Trainsim", StringComparison.OrdinalIgnoreCase) || !String.Equals(v.CompanyName, "mackoy", StringComparison.OrdinalIgnoreCase))
			{
				return 0;
			}
			// Version 6.x maps to 6, and 5.8 or later 5.x maps to 5; for example, 5.7 or 7.0 gives
			// 0.
			return v.FileMajorPart == 6 ? 6 : v.FileMajorPart == 5 && v.FileMinorPart >= 8 ? 5 : 0;
		}
		catch (Exception)
		{
			return 0;
		}
	}
	/// <summary>発見したBVE本体を保存します。</summary>
	/// <param name="path">記録するBveTs.exeの絶対パスです。</param>
	/// <returns>対応するBVEの主バージョンを返します。記録できない場合は0を返します。</returns>
	public static int RememberBve(string path)
	{
		var v = BveVersion(path);
		if (v == 0)
		{
			return 0;
		}
		Directory.CreateDirectory(SettingsFolder);
		// The path is filed under the detected version, not the caller's, so it goes to BVE6.txt
		// or BVE5.txt.
		File.WriteAllText(LocationFile(v), Path.GetFullPath(path));
		return v;
	}
	/// <summary>記憶したBVE本体を参照します。</summary>
	/// <param name="major">対象BVEの主バージョンです。</param>
	/// <returns>記憶した本体の絶対パスを返します。記録がない場合は空文字列を返します。指定先が消えていても記録は保持します。</returns>
	public static string SavedBve(int major)
	{
		try
		{
			var v = LocationFile(major);
			if (!File.Exists(v) || new FileInfo(v).Length > 32768)
			{
				return "";
			}
			var p = File.ReadAllText(v).Trim();
			// Re-vetted on every read: a moved file or a different version gives an empty string,
			// but the file itself is kept.
			return BveVersion(p) == major ? p : "";
		}
		catch (IOException)
		{
			return "";
		}
		catch (UnauthorizedAccessException)
		{
			return "";
		}
	}
	/// <summary>記憶したBveTs.exeがなければ、64ビットProgram Files、32ビットProgram Filesの既定配置とレジストリのアンインストール情報からBveTs.exeを探します。</summary>
	/// <param name="major">対象BVEの主バージョンです。</param>
	/// <returns>指定した主バージョンの候補を改行区切りの「主バージョン｜絶対パス」形式で返します。候補がない場合は空文字列を返します。</returns>
	public static string FindBve(int major)
	{
		var saved = SavedBve(major);
		if (saved != "")
		{
			// A valid saved path short-circuits the whole search.
			return string.Concat(major, " ｜ ", saved);
		}
		var paths = new List<string>();
		var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 };
		foreach (var root in roots.Where(x => Environment.GetFolderPath(x) != ""))
		{
			foreach (var folder in new string[] { "BveTs6", "BveTs5", "BveTs" })
			{
				paths.Add(Path.Combine(Environment.GetFolderPath(root), "mackoy", folder, "BveTs.exe"));
			}
		}
		try
		{
			foreach (var node in new string[] { "", "WOW6432Node\\" })
			{
				using (var uninstall = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + node + "Microsoft\\Windows\\CurrentVersion\\Uninstall"))
				{
					if (uninstall != null)
					{
						foreach (var name in uninstall.GetSubKeyNames())
						{
							using (var item = uninstall.OpenSubKey(name))
							{
								if (item != null && Convert.ToString(item.GetValue("DisplayName")).StartsWith("Bve", StringComparison.OrdinalIgnoreCase))
								{
									var location = Convert.ToString(item.GetValue("InstallLocation"));
									if (Path.IsPathRooted(location))
									{
										paths.Add(Path.Combine(location, "BveTs.exe"));
									}
								}
							}
						}
					}
				}
			}
		}
		catch (Exception)
		{
			// A registry failure is rethrown only when no default-location candidate exists;
			// otherwise the search continues with those candidates.
			if (!paths.Any(File.Exists))
			{
				throw;
			}
		}
		// Candidates are deduplicated ignoring case and kept only if present. Each is prefixed
		// with its file major version and then filtered by that prefix, for example 6 ｜
		// C:\...\BveTs.exe for major 6.
		return String.Join("\n", paths.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).Select(p => FileVersionInfo.GetVersionInfo(p).FileMajorPart + " ｜ " + p).Where(p => p.StartsWith(major + " ")));
	}
}
