/*
 * Drives a WPF window, loaded from an embedded XAML resource, through four screens: a first-run
 * setup screen, an environment check tab, an archive installer tab and a route and vehicle library
 * tab. Every element is reached by name through small lookup helpers. Start wires the handlers,
 * shows the splash and calls StartupCheck, which either opens the normal tabs or renders the setup
 * screen. An install passes through Inspect, Resolve, PreviewData, Install, BeginInstall and
 * Finish. The archive, its kind and its prefix live in fields, and `stage` decides what the single
 * main button does next. Long jobs run on the thread pool while `busy`, set by Lock, blocks other
 * entry points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

internal class App {
	/// <summary>
	/// Step shown by the install result panel. Result sets it, and Install and the Other button
	/// branch on it to choose their next action.
	/// </summary>
	private enum Stage {
		Empty,
		Reading,
		Ask,
		Password,
		Ready,
		Installing,
		Done,
		Open,
		Failed,
		Cancelled,
		NeedCars
	}
	private const string Site = "https://elneren.example/";
	private const string Copyright = "© Anrium株式会社／でんちょく電機";
	private const string Green = "#1E8E3E";
	private const string Amber = "#B7791F";
	private const string Red = "#C5221F";
	private const string Ink = "#1A1A1A";
	private const string Tick = "\uE73E";
	private const string Warn = "\uE7BA";
	private const string Stop = "\uE711";
	private const string FolderIcon = "\uE8B7";
	private const string Net35 = "https://learn.microsoft.com/ja-jp/dotnet/framework/install/dotnet-35-windows";
	private const string Net48 = "https://dotnet.microsoft.com/ja-jp/download/dotnet-framework/net48";
	private const string Dx = "https://www.microsoft.com/ja-jp/download/details.aspx?id=35";
	private const string Vc = "https://learn.microsoft.com/ja-jp/cpp/windows/latest-supported-vc-redist";
	/// <summary>
	/// The main window, loaded in Start. Every UI helper calls FindName on it, so no helper may run
	/// before Start has assigned it.
	/// </summary>
	private Window w;
	/// <summary>
	/// Application base directory. The bundled logo and product images, the font lookup and the
	/// viewer executable are resolved against it.
	/// </summary>
	private string folder = AppDomain.CurrentDomain.BaseDirectory;
	/// <summary>
	/// Archive currently being inspected or installed. Inspect clears it before reading, and a
	/// cancelled install that left no files behind clears it again.
	/// </summary>
	private Package pkg;
	/// <summary>
	/// Text of the last environment check, built by Diagnose. It stays empty until a check
	/// finishes, and Copy ignores an empty value.
	/// </summary>
	private string report = "";
	/// <summary>
	/// Path of the archive last chosen. Retries after a password prompt, a failure or a cancel
	/// inspect this file again.
	/// </summary>
	private string last = "";
	/// <summary>
	/// Set and cleared only by Lock. Most entry points return early while it is true, and the
	/// window refuses to close.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Simulator executable path. It is taken from the check results, and Launch looks it up again
	/// before starting a process.
	/// </summary>
	private string exe;
	/// <summary>
	/// Archive folder chosen as the install base. Null means Resolve has not settled it yet; it can
	/// also hold the keep-layout option text set in Resolve.
	/// </summary>
	private string prefix;
	/// <summary>
	/// Items found by the last Scan. The route and vehicle lists are both filtered from it by Kind.
	/// </summary>
	private List<Data> library = new List<Data>();
	/// <summary>
	/// Data kind of the archive, detected or picked by the user. Resolve keeps asking until it is
	/// one of Package.Kinds.
	/// </summary>
	private string kind;
	/// <summary>
	/// Volatile because the install task polls it on a pool thread while the UI thread sets it from
	/// the Other button.
	/// </summary>
	private volatile bool cancel;
	private Stage stage;
	/// <summary>
	/// Status message set by Assign and shown once when the next Scan finishes.
	/// </summary>
	private string savedNotice;
	private BitmapImage logo;
	private BitmapImage product;
	/// <summary>
	/// In-memory log. Access is locked because Log is also called from the install and audit worker
	/// threads.
	/// </summary>
	private readonly StringBuilder record = new StringBuilder();
	/// <summary>
	/// Set only on the normal startup path in Main. Until it is set, the tutorial and the
	/// activation refresh do nothing.
	/// </summary>
	private bool interactive;
	private bool tutorialOpen;
	private string lastCar;
	/// <summary>
	/// Set during Inspect when the archive points to one major version: here when that version is
	/// found, and in missingVersion when it is not. Zero means no guess.
	/// </summary>
	private int recommendedVersion;
	private int missingVersion;
	/// <summary>
	/// Last finished install. It is kept so Undo can reverse it, and it is cleared after an undo.
	/// </summary>
	private Package previous;
	/// <summary>
	/// Route path that Filter selects a single time and then clears. Used to reselect a saved copy
	/// or a route that needs vehicles.
	/// </summary>
	private string preferredRoute;
	private string missingRoute;
	/// <summary>
	/// Suppresses the tab and version selection handlers while code changes those selections
	/// itself.
	/// </summary>
	private bool switching;
	/// <summary>
	/// Guided mode: only the check tab is shown, and the data button stays hidden until every check
	/// passes.
	/// </summary>
	private bool guided;
	private long splashMilliseconds;
	/// <summary>
	/// True while the executable picker is open, so closing that dialog does not re-run the setup
	/// check through the Activated handler.
	/// </summary>
	private bool pickingBve;
	/// <summary>
	/// Setup screen state, filled in by RenderSetup. It records whether the screen is shown,
	/// whether every prerequisite or only the simulator itself was found, and whether a previously
	/// used install has disappeared.
	/// </summary>
	private bool setupVisible;
	private bool setupComplete;
	private bool setupBody;
	private bool setupLost;
	/// <summary>
	/// Major version shown on the setup screen; setupChanging stops the version box handler while
	/// code sets that box.
	/// </summary>
	private int setupMajor = 6;
	private bool setupChanging;
	/// <summary>
	/// First prerequisite not found. The Official button opens help for this item when the
	/// simulator itself is present.
	/// </summary>
	private string firstMissing;
	private bool reviewData;
	private bool checkingUpdate;
	private bool manualQueued;
	/// <summary>
	/// Starts true and is cleared when the startup search ends. The splash waits longer for it and
	/// shows a status text based on it.
	/// </summary>
	private bool locatingBve = true;

	/// <summary>
	/// FindName returns null for an unknown name, so the result is null in that case. A wrong
	/// element type throws instead.
	/// </summary>
	private T UI<T>(string name) where T : class { return (T)w.FindName(name); }
	private ComboBox Box(string n) { return UI<ComboBox>(n); }
	private ListBox List(string n) { return UI<ListBox>(n); }
	private TextBlock Label(string n) { return UI<TextBlock>(n); }
	/// <summary>
	/// Index 0 of the version box means major version 6, and any other index means 5.
	/// </summary>
	private int Major { get { return Box("Version").SelectedIndex == 0 ? 6 : 5; } }
	/// <summary>
	/// Any exception from a wired action goes to Fail and a message, so it does not escape the
	/// event handler.
	/// </summary>
	private void Click(string n, Action action) { UI<Button>(n).Click += (s, e) => { try { action(); } catch (Exception ex) { Fail(ex); } }; }
	private int Tab { get { return UI<TabControl>("Tabs").SelectedIndex; } set { UI<TabControl>("Tabs").SelectedIndex = value; } }
	private Button ButtonOf(string n) { return UI<Button>(n); }
	/// <summary>
	/// Uses Collapsed rather than Hidden, so hidden elements take no layout space.
	/// </summary>
	private void Show(string n, bool on) { UI<UIElement>(n).Visibility = on ? Visibility.Visible : Visibility.Collapsed; }

	private void Log(string message) {
		lock (record) record.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + message);
	}
	private string Records() {
		lock (record) return record.ToString();
	}
	/// <summary>
	/// The full exception goes only to the log, and the user sees one generic retry message.
	/// </summary>
	private void Fail(Exception e) {
		Log(e.ToString());
		MessageBox.Show(w, "うまくいきませんでした。ほかのアプリでファイルを開いていないか確かめて、もう一度お試しください。", w.Title, MessageBoxButton.OK, MessageBoxImage.None);
	}

	// －－ 共通

	private void Lock(bool on) {
		// Locking disables the version box and every tab except the current one, so the user
		// cannot switch tabs mid-job. Unlocking re-enables all tabs.
		busy = on;
		Box("Version").IsEnabled = !on;
		TabControl t = UI<TabControl>("Tabs");
		for (int i = 0; i < t.Items.Count; i++) ((TabItem)t.Items[i]).IsEnabled = !on || i == Tab;
		// The status text is cleared on lock only, so a message set by the job's completion step
		// survives the unlock.
		if (on) Label("Status").Text = "";
	}

	/// <summary>
	/// If another job is running, this returns at once: the job never runs and `done` is never
	/// called. `job` runs on the thread pool and must not touch UI elements. `done` runs back on
	/// the UI thread after the await. Exceptions from either go to Fail, and the finally block
	/// always unlocks.
	/// </summary>
	private async void Work(string status, Action job, Action done) {
		if (busy) return;
		Lock(true);
		UI<Grid>("Body").IsEnabled = false;
		Label("Status").Text = status;
		try {
			await Task.Run(job);
			Label("Status").Text = "";
			done();
		} catch (Exception ex) { Fail(ex); }
		finally { Lock(false); UI<Grid>("Body").IsEnabled = true; }
	}

	/// <summary>
	/// Builds a modal dialog. The first line of `text` is the bold title, and the rest is a
	/// scrollable body. Optional parts are a consent checkbox with a file count, an editable name
	/// box, and an overwrite button. Returns true only when a confirming button set DialogResult;
	/// Back or closing the window gives false.
	/// </summary>
	private bool Confirm(string text, string action, CheckBox consent = null, int count = 0, ComboBox titles = null, Action overwrite = null) {
		StackPanel panel = new StackPanel { Margin = new Thickness(24) };
		Window dialog = new Window { Owner = w, Title = w.Title, Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White, Foreground = w.Foreground, FontFamily = w.FontFamily, FontSize = 13, Content = panel };
		// Splits at the first newline only: "A\nB\nC" gives the title "A" and the body "B\nC".
		string[] parts = text.Split(new[] { '\n' }, 2);
		panel.Children.Add(new TextBlock { Text = parts[0], TextWrapping = TextWrapping.Wrap, FontSize = 18, FontWeight = FontWeights.Bold });
		if (parts.Length > 1) panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 270, Margin = new Thickness(0, 16, 0, 0), Content = new TextBlock { Text = parts[1].Trim(), TextWrapping = TextWrapping.Wrap, LineHeight = 21 } });
		if (titles != null) { panel.Children.Add(new TextBlock { Text = "BVEに表示する車両名", Margin = new Thickness(0, 16, 0, 6) }); panel.Children.Add(titles); }
		if (consent != null) {
			panel.Children.Add(consent);
			Expander details = new Expander { Header = "詳細を見る", Margin = new Thickness(20, 6, 0, 0) };
			details.Content = new TextBlock { Text = "このファイルは他のコンピューターから取得したものです。アクセスを許可しますか？\n\nチェックすると、今回インストールするファイルから、Windowsが入手元の確認に使う目印を外します。元のZIP・7zは変わりません。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = ColorOf("#666") };
			panel.Children.Add(details);
			panel.Children.Add(new TextBlock { Text = "今回インストールするファイル　" + count + "件", Margin = new Thickness(0, 20, 0, 0), Foreground = ColorOf("#666") });
		}
		StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
		Button back = new Button { Content = "戻る", IsCancel = true, Style = (Style)w.FindResource(typeof(Button)) };
		Button go = new Button { Content = action, Style = (Style)w.FindResource("main") };
		Action<Action> accept = delegate(Action beforeClose) {
			// A blank name, or one containing #, ;, CR or LF, shows a message and leaves the
			// dialog open.
			if (titles != null && (string.IsNullOrWhiteSpace(titles.Text) || titles.Text.IndexOfAny(new char[] { '#', ';', '\r', '\n' }) >= 0)) { MessageBox.Show(dialog, "車両名を入力してください。#、;、改行は使えません。", w.Title); return; }
			if (beforeClose != null) {
				// The overwrite question defaults to No, and anything but Yes keeps the dialog
				// open without running the callback.
				if (MessageBox.Show(dialog, "元のシナリオを上書きしますか？\n保存すると、変更前の状態には戻せません。", "上書き保存", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
				// The callback runs before DialogResult is set, so in Assign the copy flag is
				// already false when Confirm returns true.
				beforeClose();
			}
			dialog.DialogResult = true;
		};
		go.Click += (s, e) => accept(null);
		row.Children.Add(back);
		if (overwrite != null) {
			Button save = new Button { Content = "上書き保存", Style = (Style)w.FindResource(typeof(Button)) };
			save.Click += (s, e) => accept(overwrite);
			row.Children.Add(save);
		}
		row.Children.Add(go);
		panel.Children.Add(row);
		return dialog.ShowDialog() == true;
	}

	private void Copy(string s) { if (s != "") { Clipboard.SetText(s); Label("Status").Text = "コピーしました。"; } }

	private static Brush ColorOf(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }

	private void Badge(string name, string icon, string color) {
		Label(name).Text = icon;
		Label(name).Foreground = ColorOf(color);
	}

	/// <summary>
	/// Maps a check item name to advice text. Any name without a case, such as a runtime library,
	/// gets the generic install-from-official-page text.
	/// </summary>
	private string Advice(string key) {
		switch (key) {
			case "Windows": case "CPU": return "パソコンが対応しているか、詳細を確認してください。";
			case "メモリ": return "メモリの容量を確認してください。目安は8GB以上です。";
			case "GPU": case "DirectX": return "画面の表示に必要な機能を確認できません。パソコンの更新を確認してください。";
			case "BVEの初期設定": return "初期設定を確認できません。BVEを開いて描画距離を確認してください。";
			case "BVE Trainsim": return "BVEが見つかりません。インストール済みなら「BVE本体の場所を選ぶ」を押してください。";
			case "BveTs": case "Scenarios": return "データのインストール先が見つかりません。BVEを一度開いてください。";
			default: return "必要なソフトが見つかりません。下の公式ページからインストールしてください。";
		}
	}

	/// <summary>
	/// Reads Major before starting the job, so the report and the links match the version that was
	/// checked even if the box changes later. Each result row is [mark, name, detail, note]: "○"
	/// means OK, "×" is shown red, and any other mark amber.
	/// </summary>
	private void Diagnose() {
		int v = Major;
		StackPanel rows = UI<StackPanel>("Rows");
		rows.Children.Clear();
		StackPanel advice = UI<StackPanel>("Advice");
		advice.Children.Clear();
		List<string[]> result = null;
		Work("パソコンを調べています。", () => result = Check.Run(v, false), () => {
			report = "BVE " + v + "\r\n" + string.Join("\r\n", result.Select(r => string.Join("\t", r)));
			Log(report);
			List<string[]> bad = result.Where(r => r[0] != "○").ToList();
			// Takes the first line of the simulator row's detail, keeps the text after the last
			// '｜' and trims it. For example, "found｜C:\Sim\BveTs.exe\nmore" gives
			// "C:\Sim\BveTs.exe". If that row is missing, First throws and Work reports the
			// failure.
			exe = result.First(r => r[1] == "BVE Trainsim")[2].Split('\n')[0].Split('｜').Last().Trim();
			ConnectionCard("Check", v);
			Show("CheckIcon", bad.Count == 0);
			Badge("CheckIcon", Tick, Green);
			Label("CheckTitle").Text = bad.Count == 0 ? "BVE本体の動作環境は正常です" : "BVEを使う前に確認すること";
			Label("CheckTip").Text = bad.Count == 0 ? "路線や車両を追加したり、運転する路線を選んだりできます。" : "パソコンの設定は変更していません。";
			Show("Problem", bad.Count > 0);
			ButtonOf("Problem").Content = "BVEの準備について確認する（" + bad.Count + "件）";
			// Groups failing rows by help page, so each page gets one link under its distinct
			// advice lines. Two failures that map to the same download page yield a single link.
			foreach (var group in bad.GroupBy(r => HelpUrl(r[1]))) {
				foreach (string line in group.Select(x => Advice(x[1])).Distinct()) advice.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) });
				Link(advice, group.Key == HelpUrl("BVE Trainsim") ? "BVEの公式ページ" : "公式ページで確認する", group.Key);
			}
			// In guided mode the data button appears only once the check is clean. Outside guided
			// mode it is always shown.
			Show("GetData", !guided || bad.Count == 0);
			if (guided) Label("CheckTip").Text = bad.Count == 0 ? "次は路線や車両をインストールしましょう。" : "まずは下の案内を確認してください。";
			// Guided users with problems get a recheck button that simply runs Diagnose again.
			if (guided && bad.Count > 0) {
				Button refresh = new Button { Content = "もう一度調べる", Style = (Style)w.FindResource("main") };
				refresh.Click += (s, e) => Diagnose();
				advice.Children.Add(refresh);
			}
			foreach (string[] r in result) {
				TextBlock t = new TextBlock { Margin = new Thickness(8, 6, 8, 6), TextWrapping = TextWrapping.Wrap, Text = r[0] + "　" + r[1] + "　" + r[2] + (r[3] == "" ? "" : "\n　　" + r[3]), Foreground = ColorOf(r[0] == "○" ? Ink : r[0] == "×" ? Red : Amber) };
				rows.Children.Add(t);
			}
		});
	}

	/// <summary>
	/// Resets the whole result panel for a new stage. Extracted text and options are cleared. The
	/// password box shows only for Password and the meter only for Reading and Installing. Undo
	/// shows only when a previous install exists and no work is running.
	/// </summary>
	private void Result(Stage next, string title, string hint, string action, string icon = FolderIcon, string color = Ink) {
		UI<StackPanel>("Extracted").Children.Clear();
		stage = next;
		Show("Picker", false);
		Show("Result", true);
		Show("Password", next == Stage.Password);
		Show("Meter", next == Stage.Reading || next == Stage.Installing);
		UI<StackPanel>("Options").Children.Clear();
		Show("PreviewLabel", false);
		// The big icon shows only for NeedCars and Failed, or when a tick icon is passed.
		Show("ResultIcon", next == Stage.NeedCars || next == Stage.Failed || icon == Tick);
		Show("CarsNeeded", false);
		Badge("ResultIcon", icon, color);
		// Badge is reused to put the title into the Summary label, coloured red only for the
		// Failed and NeedCars stages.
		Badge("Summary", title, next == Stage.Failed || next == Stage.NeedCars ? Red : Ink);
		Label("Hint").Text = hint;
		Show("Count", false);
		Show("Undo", previous != null && next != Stage.Reading && next != Stage.Installing);
		ButtonOf("Install").Content = action;
		// An empty action text hides the main button. It is disabled during Installing and Done,
		// because Done later turns into Open.
		Show("Install", action != "");
		ButtonOf("Install").IsEnabled = next != Stage.Installing && next != Stage.Done;
		// While installing, the Other button becomes the cancel button; its handler checks `stage`
		// to tell the two uses apart.
		ButtonOf("Other").Content = next == Stage.Installing ? "中止する" : "別のファイルを選ぶ";
		ButtonOf("Other").IsEnabled = next != Stage.Done;
		Show("Other", next != Stage.Reading);
		Show("Details", false);
		UI<Expander>("Details").IsExpanded = false;
		UI<ScrollViewer>("Page").ScrollToTop();
	}

	private void Details(string caption, IEnumerable<string> paths) {
		// The expander header mentions reasons only when the stage is Failed, so Result must run
		// before this.
		UI<Expander>("Details").Header = stage == Stage.Failed ? "詳細を見る（インストールできなかったファイルと理由）" : "詳細を見る";
		Label("Target").Text = caption;
		List("Files").ItemsSource = paths.ToList();
		Show("Details", true);
	}

	private void Browse() {
		OpenFileDialog dialog = new OpenFileDialog { Filter = "BVEのデータ|*.zip;*.7z" };
		if (dialog.ShowDialog(w) == true) Inspect(dialog.FileName);
	}

	/// <summary>
	/// Does nothing while busy or while the scenario folder is missing. The typed password is used
	/// only when the current stage is the password prompt, and the box is cleared in every case.
	/// </summary>
	private async void Inspect(string file) {
		if (busy || NeedRoot()) return;
		last = file;
		pkg = null;
		kind = null;
		prefix = null;
		PasswordBox pass = UI<PasswordBox>("Secret");
		string password = stage == Stage.Password ? pass.Password : "";
		pass.Clear();
		Lock(true);
		Result(Stage.Reading, "中身を調べています", Path.GetFileName(file), "", FolderIcon);
		UI<ProgressBar>("Progress").IsIndeterminate = true;
		Label("Step").Text = "";
		try {
			// The background lambda writes these fields from a pool thread, and they are read only
			// after the await. Resetting them first stops a previous archive's hint from carrying
			// over.
			recommendedVersion = missingVersion = 0;
			pkg = await Task.Run(() => {
				Package inspected = Package.Inspect(file, password);
				// Old without Modern suggests version 5, and neither Old nor Modern but Only64
				// suggests 6. For example, an archive with both Old and Modern gives 0 and no
				// hint.
				int guessed = inspected.Old && !inspected.Modern ? 5 : (!inspected.Old && inspected.Only64 ? 6 : 0);
				if (guessed != 0) {
					try {
						// A found install of the guessed version becomes the recommendation,
						// otherwise it is recorded as missing. A lookup failure is only logged and
						// the inspection continues.
						if (Check.FindBve(guessed) != "") recommendedVersion = guessed;
						else missingVersion = guessed;
					} catch (Exception) { Log("別のバージョンを確認できませんでした。"); }
				}
				return inspected;
			});
			Log(Path.GetFileName(file) + " " + pkg.Kind + " " + pkg.Confidence + "　" + pkg.Entries.Count + "件 ｜ SHA-256 " + pkg.Hash);
			kind = pkg.Kind;
			Resolve();
		} catch (Exception ex) {
			Log(ex.ToString());
			// A password request moves to the Password stage. The main button then calls Inspect
			// again, which reads the typed password because the stage is now Password.
			if (ex is Package.PasswordNeeded) {
				Result(Stage.Password, "パスワードを入力してください", "配布ページや説明書に記載されたパスワードを使います。", "ファイルを開く");
				string hint = ((Package.PasswordNeeded)ex).Hint;
				if (hint != "") Label("Hint").Text += "\n説明書に記載された候補　" + hint;
				pass.Focus();
			} else {
				// The user message is chosen by substrings of the exception message. A
				// broken-archive message is shown as it is; a safety or link message gets a fixed
				// warning; anything else gets the unreadable-file text.
				string why = ex.Message.Contains("壊れて") ? ex.Message : (ex.Message.Contains("安全") || ex.Message.Contains("リンク")) ? "安全にインストールできないファイルがあります。配布元に別のデータがないか確認してください。" : "このファイルは読み取れません。ZIPか7zをひとつ選んでください。";
				Result(Stage.Failed, "インストールできませんでした", why, "", Stop, Red);
				Details("インストールできなかったファイル", new[] { Path.GetFileName(file) + "　" + why });
			}
		} finally { Lock(false); }
	}

	/// <summary>
	/// Adds a dynamic choice button to the Options panel, routing exceptions to Fail like the wired
	/// buttons.
	/// </summary>
	private void Option(string text, Action doIt) {
		Button b = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(20, 10, 20, 10) };
		b.Click += (s, e) => { try { doIt(); } catch (Exception ex) { Fail(ex); } };
		UI<StackPanel>("Options").Children.Add(b);
	}

	/// <summary>
	/// Asks only the question still open and calls itself again after each answer. The kind comes
	/// first, then a choice among several install bases, then the folder depth. When nothing is
	/// left to ask, it moves on to PreviewData.
	/// </summary>
	private void Resolve() {
		if (!Package.Kinds.Contains(kind)) {
			Result(Stage.Ask, "何のデータですか？", "ダウンロードしたページに書かれている種類を選んでください。", "", Warn, Amber);
			// A two-level menu: each first choice clears the options and offers two concrete
			// kinds, mapped to Package.Kinds entries 0 and 3, or 1 and 2.
			Option("路線を含む", () => { UI<StackPanel>("Options").Children.Clear(); Option("路線", () => { kind = Package.Kinds[0]; Resolve(); }); Option("路線と車両", () => { kind = Package.Kinds[3]; Resolve(); }); });
			Option("車両か共通素材", () => { UI<StackPanel>("Options").Children.Clear(); Option("車両", () => { kind = Package.Kinds[1]; Resolve(); }); Option("共通素材", () => { kind = Package.Kinds[2]; Resolve(); }); });
			Details(Path.GetFileName(last), pkg.Entries.Keys);
			return;
		}
		if (prefix == null && pkg.Multiple) {
			Result(Stage.Ask, "どちらのデータをインストールしますか？", "同じ場所に入るデータが複数あります。ひとつ選んでください。", "", Warn, Amber);
			string[] labels = pkg.Prefixes.Select((p, i) => (i + 1) + "　" + (p.TrimEnd('\\').Split('\\').Reverse().Skip(1).FirstOrDefault() ?? "データ")).ToArray();
			// The picked label is mapped back to its prefix through its position in the label
			// array.
			BinaryChoices(labels, 0, value => { prefix = pkg.Prefixes[Array.IndexOf(labels, value)]; Resolve(); });
			Details(Path.GetFileName(last), pkg.Prefixes);
			return;
		}
		if (prefix == null && pkg.AskDepth) {
			Result(Stage.Ask, "フォルダのまとめ方を選んでください", "路線ファイルが奥にあります。手前に移すとBVEで見つけやすくなります。", "", Warn, Amber);
			// Moving files forward uses the last prefix; keeping the layout stores a fixed text
			// instead of a real prefix.
			Option("手前に移す", () => { prefix = pkg.Prefixes.Last(); Resolve(); });
			Option("そのまま", () => { prefix = Package.All; Resolve(); });
			return;
		}
		// With no question needed, the first prefix is used. A prefix chosen earlier is kept, so
		// retrying after a cancel does not ask again.
		prefix = prefix ?? pkg.Prefixes.First();
		PreviewData();
	}

	/// <summary>
	/// Target 0 means the version in the box. The executable is looked up again on each launch and
	/// checked on disk. A scenario path is passed quoted as the only argument, and the working
	/// folder is the executable's own folder.
	/// </summary>
	private void Launch(string scenario = null, int target = 0) {
		exe = Check.FindBve(target == 0 ? Major : target).Split('\n')[0].Split('｜').Last().Trim();
		if (!File.Exists(exe)) { MessageBox.Show(w, "BVEが見つかりません。「BVE動作環境チェック」で「BVE本体の場所を選ぶ」を押してください。", w.Title); return; }
		Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, Arguments = scenario == null ? "" : "\"" + scenario + "\"" });
	}

	/// <summary>
	/// Step 0 shows an indeterminate bar and the preparing text. Math.Max keeps the label from
	/// saying item 0: Progress(0, 40) shows "40件中 1件目" plus the preparing note.
	/// </summary>
	private void Progress(int i, int total) {
		ProgressBar bar = UI<ProgressBar>("Progress");
		bar.IsIndeterminate = i == 0;
		bar.Maximum = total;
		bar.Value = i;
		Label("Step").Text = total + "件中 " + Math.Max(1, i) + "件目" + (i == 0 ? "　準備しています" : "");
	}

	private void Cancelled() {
		Result(Stage.Cancelled, "インストールを中止しました", "ファイルは変更していません。", "もう一度試す");
		Log("中止 " + Path.GetFileName(last));
	}

	/// <summary>
	/// A Conflict carries reasons per file. Any other exception gets one message chosen by its type
	/// or by message substrings. Files that have a reason, or that were being written when the
	/// failure happened, are listed first, because OrderByDescending puts true before false.
	/// </summary>
	private void Trouble(Exception ex, Dictionary<string, string> plan) {
		Package.Conflict c = ex as Package.Conflict;
		string why = c != null ? string.Join("\n", c.Reasons.Values.Distinct()) : ex is UnauthorizedAccessException ? "書き込めませんでした。保存先のアクセス権を確認してください。" : ex.Message.Contains("変更") ? "ファイルが変わりました。もう一度選んでください。" : ex.Message.Contains("パスワード") ? "ファイルを開けません。パスワードと空き容量を確認してください。" : "ファイルを保存できませんでした。使用中のファイルを閉じ、空き容量を確認してください。";
		if (pkg.Leftovers.Count > 0) why += "\n一部のファイルが残りました。詳細を確認してください。";
		Result(Stage.Failed, "インストールできませんでした", why, "もう一度試す", Stop, Red);
		Dictionary<string, string> reasons = c == null ? new Dictionary<string, string>() : c.Reasons;
		List<string> lines = new List<string>();
		foreach (var pair in plan.OrderByDescending(x => reasons.ContainsKey(x.Key) || pkg.ActiveFile == x.Key)) {
			string reason;
			// A destination left on disk overrides every other reason for that entry.
			if (pkg.Leftovers.Contains(pair.Value)) reason = "残っています。手動で確認してください。";
			else if (!reasons.TryGetValue(pair.Key, out reason)) reason = c == null && (pkg.ActiveFile == null || pair.Key == pkg.ActiveFile) ? why : "ほかのファイルで問題があり、まとめて中止しました。";
			lines.Add(pair.Key + "　—　" + reason);
		}
		Details("インストールできなかったファイルと理由　" + lines.Count + "件", lines);
		Log(ex.Message + "\r\n" + string.Join("\r\n", lines));
	}

	/// <summary>
	/// Dispatches the main button by stage. NeedCars browses for a vehicle archive. Open either
	/// jumps to the check tab for the missing version or launches the recommended one. Password,
	/// Failed and Cancelled retry from the same file, and a cancel with a package still loaded goes
	/// back to Resolve. A real install starts only from Ready.
	/// </summary>
	private void Install() {
		if (busy) return;
		if (stage == Stage.NeedCars) { Browse(); return; }
		if (stage == Stage.Open) {
			if (missingVersion != 0) {
				switching = true;
				// switching covers only the version change. The tab change after it runs normally,
				// and its handler runs Diagnose for the new version.
				Box("Version").SelectedIndex = missingVersion == 5 ? 1 : 0;
				switching = false;
				Tab = 0;
			} else try { Launch(null, recommendedVersion); } catch (Exception ex) { Fail(ex); }
			return;
		}
		if (stage == Stage.Cancelled && pkg != null) { Resolve(); return; }
		if (stage == Stage.Password || stage == Stage.Failed || stage == Stage.Cancelled) { Inspect(last); return; }
		if (stage != Stage.Ready || NeedRoot()) return;
		// The plan maps archive entries to destinations. Only approved entries are counted in the
		// consent dialog.
		Dictionary<string, string> plan = pkg.Plan(Check.Root, prefix);
		Dictionary<string, string> approved = plan.Where(x => pkg.Approved.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);
		// The box starts unchecked, and its value is passed to the install as the unblock flag.
		CheckBox allow = new CheckBox { IsChecked = false, Margin = new Thickness(0, 20, 0, 0), Content = "そのまま遊べるようにして入れます" };
		string question = Path.GetFileName(last) + " をインストールしますか？";
		// The destination is shown only when it differs from the default scenario folder.
		if (Check.Root != Check.DefaultRoot) question += "\nインストール先　" + Check.Root;
		if (!Confirm(question, "インストールする", allow, approved.Count)) return;
		BeginInstall(plan, allow.IsChecked == true);
	}

	/// <summary>
	/// Installs on the thread pool, then audits the installed scenarios for missing references
	/// before showing the result.
	/// </summary>
	private async void BeginInstall(Dictionary<string, string> plan, bool unblock = false) {
		cancel = false;
		Lock(true);
		Result(Stage.Installing, "インストール中です", Path.GetFileName(last), "インストール中です");
		// The total is the approved count when PreviewData has set it, and the plan size
		// otherwise.
		Progress(0, pkg.Approved == null ? plan.Count : pkg.Approved.Count);
		Stopwatch watch = Stopwatch.StartNew();
		try {
			await Task.Run(() => pkg.Install(Check.Root, prefix, kind, t => Log(t), (i, n) => {
				// Throttles UI updates to the first item, the last item, and at most one every 80
				// ms. For example, 1000 files over two seconds cause about 25 updates plus both
				// ends. Invoke blocks the worker until the bar has been drawn.
				if (i == 1 || i == n || watch.ElapsedMilliseconds >= 80) { w.Dispatcher.Invoke(() => Progress(i, n)); watch.Restart(); }
			}, () => cancel, unblock));
			// The audit uses version 0 and visits each scenario that was just installed.
			Audit check = new Audit(Check.Root, 0);
			// Other stays disabled while the audit runs, so the cancel-or-browse button cannot act
			// on a half-finished result.
			ButtonOf("Other").IsEnabled = false;
			Label("Hint").Text = "足りないデータがないか調べています。";
			await Task.Run(() => { foreach (string scenario in pkg.Installed.Keys) check.Visit(scenario, 0); });
			Finish(plan, check);
			// A result that needs vehicles stays as it is; its buttons already lead to the next
			// step.
			if (stage == Stage.NeedCars) return;
			Package kept = pkg;
			await Task.Delay(1000);
			// After one second the Done result turns into Open, so the main button launches the
			// simulator. The check on `kept` leaves the state alone if another archive was picked
			// during the delay.
			if (stage == Stage.Done && kept == pkg) {
				ButtonOf("Other").IsEnabled = true;
				stage = Stage.Open;
				UpdateLaunchButton();
				ButtonOf("Install").IsEnabled = true;
			}
		} catch (OperationCanceledException ex) {
			// A cancel that left nothing behind shows the cancelled message. If files remain, it
			// is reported as a failure so they get listed.
			if (pkg.Leftovers.Count == 0) { pkg = null; Cancelled(); } else Trouble(ex, plan);
		} catch (Exception ex) { Trouble(ex, plan); }
		finally { Lock(false); }
	}

	// －－ 作ったデータ

	private void Scan() {
		// Rebuilds the library from the scenario folder on a worker thread and rates each route.
		// After that, Filter refreshes both lists.
		if (NeedRoot()) return;
		int v = Major;
		Show("Library", false);
		Show("NoData", true);
		Show("ToData", false);
		// Placeholder text for the empty panel while the scan runs; it is replaced when the scan
		// finishes.
		Label("EmptyTitle").Text = "Now Loading...";
		Label("EmptyTip").Text = "";
		List<Data> found = null;
		Work("", () => {
			found = Directory.Exists(Check.Root) ? Data.Scan(Check.Root, t => Log(t), v) : new List<Data>();
			// The cache is keyed by path, ignoring case, so routes that share one image decode it
			// once. The images are frozen, so the UI thread can use them.
			Dictionary<string, object> cache = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (Data route in found.Where(d => d.Kind == "scenario")) {
				route.Thumbnail = ReadThumbnail(route, cache);
				// The needs-checking state is the default. Later checks can only replace it, and
				// any exception puts it back.
				route.State = "要確認";
				try {
					if (!route.Usable) continue;
					string[] paths = route.Vehicles();
					// A route with no Vehicle entry is marked as unassigned and skips the
					// remaining checks.
					if (route.Get("Vehicle") == "") { route.State = "未指定"; continue; }
					// A null entry among the resolved vehicle paths marks the route as missing
					// vehicles.
					if (paths.Any(p => p == null)) route.State = "車両が足りません";
					else if (paths.All(p => found.Any(x => x.Kind == "vehicle" && string.Equals(x.PathName, p, StringComparison.OrdinalIgnoreCase)))) {
						Data car = found.First(x => x.Kind == "vehicle" && string.Equals(x.PathName, paths[0], StringComparison.OrdinalIgnoreCase));
						// A route with a single vehicle lends its VehicleTitle to that vehicle
						// when the vehicle has no title of its own.
						if (!route.Multiple && string.IsNullOrEmpty(car.CarTitle)) car.CarTitle = route.Get("VehicleTitle");
						Audit a = new Audit(Check.Root, v);
						a.Visit(route.PathName, 0);
						if (a.Missing.Count == 0 && a.Wrong.Count == 0 && a.Notes.Count == 0) route.State = "参照先を確認済み";
					}
				} catch (Exception) { route.State = "要確認"; }
			}
		}, () => {
			library = found;
			if (savedNotice != null) { Label("Status").Text = savedNotice; savedNotice = null; }
			bool any = library.Any(d => d.Kind == "scenario");
			Show("Library", any);
			Show("NoData", !any);
			Show("ToData", !any);
			Label("EmptyTitle").Text = "路線が見つかりませんでした";
			Label("EmptyTip").Text = "路線のZIPか7zを選んでください。\nすでにインストールした場合は、右上でBVEのバージョンを確認できます。";
			Filter();
		});
	}

	/// <summary>
	/// Sets the assign, add and play buttons and their texts from the selected pair. `on` means the
	/// car is already assigned to the route, and a read error counts as not assigned.
	/// </summary>
	private void Selected() {
		Data route = List("Routes").SelectedItem as Data;
		Data car = List("Cars").SelectedItem as Data;
		bool on = false;
		if (route != null && car != null) { try { on = car.IsAssigned(route); } catch (IOException) { } }
		bool multi = route != null && route.Multiple;
		bool fill = route == null || route.Get("Vehicle") == "";
		// Assign shows when a car is picked and is not already assigned, or when the route lists
		// several candidates.
		Show("Assign", car != null && (!on || multi));
		ButtonOf("Assign").Content = fill ? "この車両を指定" : "この車両だけで保存";
		ButtonOf("Assign").IsEnabled = route != null && car != null;
		// Adding a candidate needs a route that already has vehicles, a car not yet assigned, and
		// a route not marked as missing vehicles.
		Show("AddCar", !fill && car != null && !on && route.State != "車両が足りません");
		Show("Play", car == null || on);
		ButtonOf("Play").Style = (Style)w.FindResource(on ? "main" : "link");
		ButtonOf("Play").IsEnabled = route != null && route.Usable && !fill && route.State != "車両が足りません";
		Label("RouteState").Foreground = ColorOf(route != null && car == null && route.State == "車両が足りません" ? Red : Ink);
		// The state line is chosen in order: no route, then no vehicle entry, then a multi-vehicle
		// route with the car assigned, then an assigned car, then a missing-vehicle route, then a
		// plain unchanged pair. For example, a route listing 3 candidates with its car assigned
		// says the simulator picks from 3.
		Label("RouteState").Text = route == null ? "" : fill ? "車両が未指定です。右の一覧から選んでください。" : multi && on && route.State != "車両が足りません" ? "BVEが運転開始時に" + route.Choices("Vehicle").Length + "種類から選びます。" : on && route.State != "車両が足りません" ? "指定の車両でBVEを開きます。" : (route.State == "車両が足りません" ? (car == null ? "必要な車両データがありません。右の一覧から別の車両を選べます。" : "元の車両が見つかりません。選んだ車両に変更できます。") : car == null ? "" : "車両はまだ変更していません。");
		Label("Current").Text = on ? "現在の車両　" + car.Name : route == null ? "路線を選んでください。" : car == null ? "車両を選んでください。" : "選んだ車両　" + car.Name;
		Label("Paths").Text = (route == null ? "" : route.PathName + "\n現在の車両　" + route.Get("Vehicle")) + (car == null ? "" : "\n選んだ車両　" + car.PathName);
	}

	/// <summary>
	/// Filters routes by a case-insensitive substring of label plus heading, then sorts by the sort
	/// box. The old selection is kept when that object is still in the new list.
	/// </summary>
	private void Filter() {
		string filter = UI<TextBox>("RouteFilter").Text.Trim();
		// An empty filter matches every route, because IndexOf with an empty string returns 0.
		List<Data> source = Data.SortRoutes(library.Where(x => x.Kind == "scenario" && (x.Label + " " + x.RouteHeading).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0), Box("RouteSort").SelectedIndex);
		object selected = List("Routes").SelectedItem;
		List("Routes").ItemsSource = source;
		List("Routes").SelectedItem = selected;
		// A preferred route is selected and scrolled into view once, then forgotten, so later
		// refreshes keep the user's own choice.
		if (preferredRoute != null) {
			Data target = source.FirstOrDefault(r => string.Equals(r.PathName, preferredRoute, StringComparison.OrdinalIgnoreCase));
			if (target != null) { List("Routes").SelectedItem = target; List("Routes").ScrollIntoView(target); }
			preferredRoute = null;
		}
		// With nothing selected, the first route is selected. Cars then builds the vehicle list
		// for it.
		if (List("Routes").SelectedIndex < 0 && source.Count > 0) List("Routes").SelectedIndex = 0;
		Label("RouteCount").Text = "路線を選ぶ　" + source.Count + "件";
		Label("RouteEmpty").Text = source.Count == 0 ? "見つかりませんでした。検索する言葉を変えてください。" : "";
		Cars();
	}
	/// <summary>
	/// Builds the vehicle list for the selected route, but only when the route is usable. A vehicle
	/// for which route.Relative throws cannot be referenced from this route and is left out.
	/// </summary>
	private void Cars() {
		Data route = List("Routes").SelectedItem as Data;
		string filter = UI<TextBox>("CarFilter").Text.Trim();
		List<Data> source = new List<Data>();
		Label("Current").Text = route == null ? "路線を選んでください。" : "現在の車両　" + route.Get("Vehicle");
		if (route != null && route.Usable) {
			foreach (Data item in library.Where(x => x.Kind == "vehicle" && (x.Label + " " + x.Name + " " + x.CarTitle + " " + x.Series).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)) {
				try { route.Relative(item); source.Add(item); } catch { }
			}
		}
		// Assigned vehicles come first, and the one found first is moved to the very top and later
		// selected.
		source = source.OrderByDescending(c => c.IsAssigned(route)).ToList();
		Data current = source.FirstOrDefault(c => c.IsAssigned(route));
		if (current != null) { source.Remove(current); source.Insert(0, current); }
		foreach (Data c in source) c.CarNote = c.IsAssigned(route) ? (route.Multiple ? "この路線の候補　" : "この路線で使用中　") + c.CarTitle : c.CarTitle ?? "";
		// Assigned vehicles share one group with no family; others group by pack and series.
		// Groups start expanded when they hold assigned cars or a filter is active.
		foreach (Data c in source) { bool on = c.IsAssigned(route); c.CarGroup = on ? "このシナリオの車両" : c.Pack; c.Family = on ? "" : c.Series; c.ExpandCars = on || filter != ""; }
		// Sorting by the same keys as the two group levels keeps each group's items contiguous in
		// the view.
		System.Windows.Data.ListCollectionView view = new System.Windows.Data.ListCollectionView(source.OrderBy(x => x.IsAssigned(route) ? 0 : 1).ThenBy(x => x.CarGroup).ThenBy(x => x.Family).ThenBy(x => x.Name).ToList());
		view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("CarGroup"));
		view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Family"));
		List("Cars").ItemsSource = view;
		List("Cars").SelectedItem = current;
		Label("CarCount").Text = "車両をパックから選ぶ　" + source.Count + "件";
		Label("CarEmpty").Text = source.Count > 0 ? "" : route != null && !route.Usable ? "路線のデータを確認できません。健康診断で足りないものを調べてください。" : route == null ? "先に路線を選んでください。" : filter != "" ? "検索する言葉を変えてください。" : "選べる車両がありません。「データインストーラ」で車両のZIPを選んでください。";
		// If no assigned car was selected, this selects the car whose path relative to the route
		// equals the route's Vehicle value.
		if (List("Cars").SelectedIndex < 0 && route != null) {
			List("Cars").SelectedItem = source.FirstOrDefault(c => string.Equals(route.Relative(c), route.Get("Vehicle"), StringComparison.OrdinalIgnoreCase));
		}
		Selected();
	}
	/// <summary>
	/// Writes the selected car into the selected route, as a copy by default; `append` adds it as a
	/// further candidate. The overwrite button's callback sets `copy` to false before Confirm
	/// returns.
	/// </summary>
	private void Assign(bool append) {
		Data route = List("Routes").SelectedItem as Data;
		Data car = List("Cars").SelectedItem as Data;
		if (route == null || car == null) return;
		bool copy = true;
		string current = route.Get("VehicleTitle");
		if (current == "") current = route.CandidateNames;
		// Uses the car's title, or the series plus the name. Cars in the catch-all series use the
		// name alone.
		string addition = string.IsNullOrWhiteSpace(car.CarTitle) ? (car.Series == "その他の編成" ? car.Name : car.Series + " " + car.Name) : car.CarTitle;
		// When appending, each option follows the current titles after " / ". For example, current
		// "A" with a car titled "B" and named "C" gives "A / B" and "A / C". Distinct drops the
		// second option when title and name are the same.
		List<string> titles = new[] { addition, car.Name }.Select(x => append ? current + " / " + x : x).Distinct().ToList();
		ComboBox choices = new ComboBox { IsEditable = true, ItemsSource = titles, SelectedIndex = 0, MinHeight = 34, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
		string question = (append ? "車両を追加して保存" : "選んだ車両で保存") + "\n" + route.Name + "\n";
		if (route.Get("Vehicle") != "") question += "現在の車両　" + route.CandidateNames + "\n";
		question += (append ? "追加する車両　" : "選んだ車両　") + car.Name + "\n";
		if (append) question += "運転開始時にBVEが候補から1つ選びます。\n";
		question += "元のシナリオを残すには「コピーを保存」を選んでください。";
		if (!Confirm(question, "コピーを保存", null, 0, choices, () => copy = false)) return;
		// Returns the path that was written. With a copy, that new file becomes the preferred
		// route, so the rescan selects it.
		string target = route.Assign(car, append, copy, choices.Text);
		Log((copy ? "コピーを保存 " : "上書き保存 ") + target);
		preferredRoute = copy ? target : route.PathName;
		// Clearing both filters keeps the saved route and car from being hidden after the rescan.
		UI<TextBox>("CarFilter").Clear();
		UI<TextBox>("RouteFilter").Clear();
		savedNotice = copy ? "コピーを保存しました　" + Path.GetFileName(target) : "上書き保存しました。";
		Scan();
	}

	/// <summary>
	/// Without the product image, this falls back to bold text. With it, the box is one fifth as
	/// tall as wide: 152 wide gives 30.4 high.
	/// </summary>
	private FrameworkElement ProductMark(double width) {
		if (product == null) return new TextBlock { Text = "BVE Navi", FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Width = width };
		Border mark = new Border { Width = width, Height = width * 800 / 4000, Background = new ImageBrush(product) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center } };
		RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
		AutomationProperties.SetName(mark, "BVE Navi");
		return mark;
	}

	private void Info() {
		StackPanel panel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(24, 8, 24, 8) };
		Window dialog = new Window { Title = "BVE Navi について", Width = 520, Height = 610, Content = panel, WindowStartupLocation = WindowStartupLocation.CenterScreen, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, FontFamily = w.FontFamily, FontSize = 13, Foreground = w.Foreground, Background = Brushes.White };
		// Adds a centred line. Sizes above 14 are bold, and size 11 is grey as small print.
		Action<string, int> add = (s, size) => { panel.Children.Add(new TextBlock { Text = s, FontSize = size, FontWeight = size > 14 ? FontWeights.Bold : FontWeights.Normal, Foreground = size == 11 ? ColorOf("#666") : w.Foreground, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) }); };
		if (logo != null) panel.Children.Add(new Image { Source = logo, Width = 200 });
		else add("でんちょく電機", 18);
		panel.Children.Add(ProductMark(152));
		add("Ver " + Releases.Current, 11);
		add(Copyright, 11);
		// The owner is set after the window is built, and the start position is switched to centre
		// on that owner.
		dialog.Owner = w;
		dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		add("BVEで運転する路線や車両の準備をお手伝いします。", 13);
		Button site = new Button { Content = "でんちょく電機の公式サイトを開く", Style = (Style)w.FindResource("link") };
		site.Click += (s, e) => OpenSite();
		panel.Children.Add(site);
		Button update = new Button { Content = "更新を確認", Style = (Style)w.FindResource("link") };
		// The dialog closes before the check, so a manual result box appears over the main window.
		update.Click += (s, e) => { dialog.Close(); CheckUpdate(true); };
		panel.Children.Add(update);
		add("無料配布の非公式ツールです。\nBVE Trainsimの権利は各権利者に帰属します。\n本ツールの使用により生じた損害については、責任を負いかねます。", 11);
		add("Noto Sans JP ／ SIL Open Font License 1.1（OFL.txt）\n7-Zip Extra ／ Igor Pavlov（7zip-license.txt）", 11);
		add("記録（サポート用）", 14);
		add("サポートに送る前に、ユーザー名やファイル名をご確認ください。", 11);
		StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 16) };
		panel.Children.Add(row);
		foreach (string action in new[] { "記録をコピー", "記録をファイルで保存" }) {
			Button b = new Button { Content = action, Style = (Style)w.FindResource(typeof(Button)) };
			row.Children.Add(b);
			// One handler per button. The captured action text decides between copying the log and
			// saving it as UTF-8, and any failure shows a short retry message.
			b.Click += (s, e) => {
				try {
					if (action == "記録をコピー") { Clipboard.SetText(Records()); b.Content = "コピーしました"; }
					else { SaveFileDialog sd = new SaveFileDialog { FileName = "BVE Navi 記録.txt", Filter = "テキスト|*.txt" }; if (sd.ShowDialog(dialog) == true) { File.WriteAllText(sd.FileName, Records(), Encoding.UTF8); b.Content = "保存しました"; } }
				} catch { MessageBox.Show(dialog, "記録を残せませんでした。ほかのアプリを閉じて、もう一度お試しください。"); }
			};
		}
		Button close = new Button { Content = "閉じる", IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Style = (Style)w.FindResource(typeof(Button)) };
		panel.Children.Add(close);
		dialog.ShowDialog();
	}

	private void OpenSite() { try { Process.Start(Site); } catch (Exception ex) { Fail(ex); } }

	/// <summary>
	/// Win32 handle of the main window, used to own the guide and panel dialogs.
	/// </summary>
	private IntPtr OwnerHandle { get { return new WindowInteropHelper(w).Handle; } }

	/// <summary>
	/// Skipped before interactive startup, while the window is hidden, or when a guide is already
	/// open. The page is 0 on the setup screen, otherwise the tab index for the first three tabs
	/// and 0 beyond them.
	/// </summary>
	private void Tutorial(bool force) {
		if (!interactive || !w.IsVisible || tutorialOpen) return;
		tutorialOpen = true;
		try { GuideBox.Open(OwnerHandle, setupVisible ? 0 : (Tab < 3 ? Tab : 0), force); }
		finally { tutorialOpen = false; }
	}

	/// <summary>
	/// Opens the panel maker for the selected car, or for the last car edited. After the modal
	/// closes, it remembers the maker's car for next time.
	/// </summary>
	private void EditPanel(bool cab) {
		Data car = List("Cars").SelectedItem as Data;
		using (Maker panel = new Maker(cab, car == null ? lastCar : car.PathName)) {
			panel.ShowDialog(new GuideBox.Owner { Handle = OwnerHandle });
			lastCar = panel.Car;
		}
	}

	/// <summary>
	/// `key` prefixes the element names, such as Check or Ready. A negative state hides the card
	/// and leaves its texts unchanged.
	/// </summary>
	private void ConnectionCard(string key, int major) {
		string v = Connection.Find(major);
		int state = Connection.State(v, major);
		Show(key + "Card", state >= 0);
		if (state < 0) return;
		Label(key + "PanelTitle").Text = Connection.Title(state);
		Label(key + "PanelTip").Text = Connection.Name(major) + "　" + Connection.Tip(state);
		ButtonOf(key + "Connect").Content = Connection.ActionText(state);
	}

	/// <summary>
	/// Runs the connection prompt for that version and then redraws the card with the new state.
	/// </summary>
	private void ConfigurePanel(string key, int major) {
		Connection.Prompt(new GuideBox.Owner { Handle = OwnerHandle }, major, false);
		ConnectionCard(key, major);
	}

	public void Start() {
		// The window must be loaded first, because every later lookup goes through `w`.
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml")) w = (Window)XamlReader.Load(stream);
		Application.Current.MainWindow = w;
		using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PanelView.ico")) {
			ReadOnlyCollection<BitmapFrame> frames = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames;
			Image check = UI<Image>("CheckPicture");
			Image ready = UI<Image>("ReadyPicture");
			// Uses the widest frame in the icon for both pictures.
			BitmapFrame best = frames.OrderByDescending(b => b.PixelWidth).First();
			ready.Source = best;
			check.Source = best;
		}
		Click("ReadyConnect", () => ConfigurePanel("Ready", setupMajor));
		Click("CheckConnect", () => ConfigurePanel("Check", Major));
		// Each time the window is activated, the connection card on the visible screen is
		// refreshed, unless a job is running or startup has not finished.
		w.Activated += (s, e) => {
			if (busy || !interactive) return;
			if (setupVisible && setupBody) ConnectionCard("Ready", setupMajor);
			else if (Tab == 0) ConnectionCard("Check", Major);
		};
		// Tries the font bundled next to the app first, then system fonts in the listed order.
		w.FontFamily = new FontFamily(new Uri(folder), "./#Noto Sans JP, Yu Gothic UI, Meiryo UI, Meiryo");
		// The logo is optional. When present, it replaces the site button's content and is later
		// used in the splash and about dialogs.
		if (File.Exists(folder + "elneren-logo.jpg")) {
			logo = new BitmapImage(new Uri(folder + "elneren-logo.jpg"));
			Image image = new Image { Source = logo, Width = 136, Height = 76, Margin = new Thickness(0, -21, 0, -21), Stretch = Stretch.Uniform };
			RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
			ButtonOf("Site").Content = image;
		}
		if (File.Exists(folder + "BVE Navi.png")) {
			// Decoded once at 512 pixels wide. OnLoad releases the file, and Freeze lets the image
			// be shared.
			product = new BitmapImage();
			product.BeginInit();
			product.CacheOption = BitmapCacheOption.OnLoad;
			product.DecodePixelWidth = 512;
			product.UriSource = new Uri(folder + "BVE Navi.png");
			product.EndInit();
			product.Freeze();
			UI<ContentControl>("ProductName").Content = ProductMark(116);
		}
		Label("AppVersion").Text = "Ver " + Releases.Current;
		Click("UpdateNotice", OpenUpdates);
		Click("About", () => Info());
		Click("Site", OpenSite);
		Click("Copy", () => Copy(report));
		// Leaves guided mode, shows the hidden buttons and tabs, and opens the installer tab.
		Click("GetData", () => { guided = false; Show("Choose", true); Show("Health", true); Guide(false); Tab = 1; });
		Click("ToData", () => Tab = 1);
		Click("Choose", () => Tab = 2);
		Click("Browse", Browse);
		Click("Install", () => Install());
		Click("Other", () => {
			// During an install this only requests a cancel and disables itself until the result
			// arrives. For a route missing vehicles, it opens the library with that route
			// preferred. Otherwise it browses for a new archive.
			if (stage == Stage.Installing) { cancel = true; ButtonOf("Other").IsEnabled = false; Label("Hint").Text = "中止しています。少しお待ちください。"; }
			else if (stage == Stage.NeedCars && !busy) { UI<TextBox>("RouteFilter").Clear(); UI<TextBox>("CarFilter").Clear(); preferredRoute = missingRoute; Tab = 2; }
			else if (!busy) Browse();
		});
		Click("Assign", () => Assign(false));
		Click("AddCar", () => Assign(true));
		// Accepts exactly one dropped file; dropping several only shows a message. The password
		// box is cleared before inspection.
		UI<ScrollViewer>("Page").Drop += (s, e) => {
			if (busy) return;
			string[] items = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (items != null && items.Length == 1) { UI<PasswordBox>("Secret").Clear(); Inspect(items[0]); }
			else { Label("Status").Text = "まとめてインストールすることはできません。ひとつずつ選んでください。"; }
		};
		// 子要素の切り替えも選択変更として伝わる. TabControlの変更だけを扱う.
		TabControl tabs = UI<TabControl>("Tabs");
		tabs.SelectionChanged += (sender, e) => {
			if (e.OriginalSource != tabs) return;
			// Picker visibility is updated even while busy. The rest runs only for user-driven
			// changes: an Open result refreshes its button label, the library tab rescans and the
			// check tab rediagnoses.
			UpdateVersionPicker();
			if (busy || switching) return;
			if (Tab == 1 && stage == Stage.Open) UpdateLaunchButton();
			Label("Status").Text = "";
			if (Tab == 2) Scan(); else if (Tab == 0) Diagnose();
		};
		// A version change clears the health texts. On the library tab it drops the cached
		// executable and rescans; on any other tab it rediagnoses.
		Box("Version").SelectionChanged += (s, e) => { if (switching) return; Label("HealthDetails").Text = ""; Label("HealthSummary").Text = ""; if (Tab == 2) { exe = null; Scan(); } else Diagnose(); };
		Box("RouteSort").SelectionChanged += (s, e) => { Filter(); if (List("Routes").SelectedItem != null) List("Routes").ScrollIntoView(List("Routes").SelectedItem); };
		UI<TextBox>("RouteFilter").TextChanged += (s, e) => Filter();
		UI<TextBox>("CarFilter").TextChanged += (s, e) => Cars();
		List("Routes").SelectionChanged += (s, e) => Cars();
		List("Cars").SelectionChanged += (s, e) => Selected();
		// Closing is refused while a job runs, because work on the thread pool would be cut off.
		w.Closing += (s, e) => { if (busy) { e.Cancel = true; Label("Status").Text = "作業が終わってから閉じてください。"; } };
		Click("HowTo", () => Tutorial(true));
		Click("PanelEdit", () => EditPanel(false));
		Click("CabEdit", () => EditPanel(true));
		Click("Viewer", () => Process.Start(Path.Combine(folder, "PanelView.exe")));
		// A second handler on the same event. The guide is queued through BeginInvoke so it opens
		// after the tab switch has finished.
		tabs.SelectionChanged += (s, e) => {
			if (e.OriginalSource == tabs && Tab < 3) w.Dispatcher.BeginInvoke(new Action(() => Tutorial(false)));
		};
		// Order matters: handlers are wired before the splash starts, and StartupCheck clears
		// locatingBve, which the splash timer waits for.
		Wire();
		Splash();
		StartupCheck(false);
	}

	/// <summary>
	/// Chooses a mode from the command line. "--connect &lt;arg&gt;" sets the exit code from
	/// Connection.Install and shows no window. "--panel &lt;path&gt; [index]" runs only the panel
	/// maker as a Windows Forms app; a missing or non-numeric index becomes 0 and a negative one is
	/// clamped to 0. Anything else starts the WPF app, which closes with its main window.
	/// </summary>
	[STAThread]
	private static void Main() {
		System.Windows.Forms.Application.EnableVisualStyles();
		string[] args = Environment.GetCommandLineArgs();
		if (args.Length == 3 && args[1] == "--connect") { Environment.ExitCode = Connection.Install(args[2]); return; }
		if (args.Length >= 3 && args[1] == "--panel") {
			int index;
			if (args.Length < 4 || !int.TryParse(args[3], out index)) index = 0;
			using (Maker panel = new Maker(false, args[2], Math.Max(0, index))) System.Windows.Forms.Application.Run(panel);
			return;
		}
		Application wpf = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
		// `interactive` is set before Start so the activation and tutorial guards pass. The
		// automatic update check starts after Start returns.
		wpf.Startup += (s, e) => { App app = new App(); app.interactive = true; app.Start(); app.CheckUpdate(false); }; wpf.Run();
	}

	/// <summary>
	/// Shows an animated splash while the startup search runs, then cross-fades into the main
	/// window. Animation times are fractions of 1200 ms: the logo reveal runs from 0 to 444 ms, the
	/// accent line starts at 336 ms and lasts 432 ms, and the right half of the logo fades in at
	/// 684 ms over 240 ms.
	/// </summary>
	private void Splash() {
		Canvas host = new Canvas { Width = 480, Height = 320, Background = Brushes.White };
		Window win = new Window { Title = w.Title, Content = host, Width = 480, Height = 320, ShowInTaskbar = false, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize, WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.CenterScreen, Background = Brushes.White, FontFamily = w.FontFamily };
		Action<FrameworkElement, double, double> place = (item, x, y) => { Canvas.SetLeft(item, x); Canvas.SetTop(item, y); host.Children.Add(item); };
		Action<Animatable, DependencyProperty, double, double, double, double> animate = (obj, prop, from, to, start, duration) => obj.BeginAnimation(prop, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(1200 * duration)) { BeginTime = TimeSpan.FromMilliseconds(1200 * start), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
		Action<UIElement, double> fade = (e, t) => { e.Opacity = 0; e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)) { BeginTime = TimeSpan.FromMilliseconds(1200 * t) }); };
		if (logo != null) {
			RectangleGeometry geometry = new RectangleGeometry(new Rect(0, 0, 84, 171));
			// The left part of the logo grows vertically from zero height about the point (42,
			// 108) inside its clip.
			ScaleTransform scale = new ScaleTransform(1, 0, 42, 108);
			geometry.Transform = scale;
			Image left = new Image { Source = logo, Width = 304, Clip = geometry };
			place(left, 88, 52);
			animate(scale, ScaleTransform.ScaleYProperty, 0, 1, 0, 0.37);
			Image right = new Image { Source = logo, Width = 304, Clip = new RectangleGeometry(new Rect(84, 0, 220, 171)) };
			place(right, 88, 52);
			fade(right, 0.57);
		} else place(new TextBlock { Text = "でんちょく電機", FontSize = 18, Width = 480, TextAlignment = TextAlignment.Center }, 0, 122);
		Border accent = new Border { Width = 232, Height = 2, Background = ColorOf("#5DCDB8") };
		ScaleTransform horizontal = new ScaleTransform(0, 1);
		accent.RenderTransform = horizontal;
		place(accent, 124, 182);
		animate(horizontal, ScaleTransform.ScaleXProperty, 0, 1, 0.28, 0.36);
		place(ProductMark(156), 162, 197);
		place(new TextBlock { Text = "Ver " + Releases.Current, FontSize = 11, Foreground = ColorOf("#666"), Width = 480, TextAlignment = TextAlignment.Center }, 0, 232);
		TextBlock status = new TextBlock { Text = "BVEを探しています", FontSize = 12, Foreground = ColorOf("#666"), Width = 480, TextAlignment = TextAlignment.Center };
		place(status, 0, 272);
		Stopwatch elapsed = new Stopwatch();
		// Runs about every 16 ms at render priority, checking elapsed time and the search state.
		DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
		bool transitioning = false, skip = false;
		UIElement content = (UIElement)w.Content;
		// Removing the content animation returns its opacity to the local value 1. The elapsed
		// time is recorded before the splash closes.
		Action finish = () => { timer.Stop(); content.BeginAnimation(UIElement.OpacityProperty, null); splashMilliseconds = elapsed.ElapsedMilliseconds; if (win.IsVisible) win.Close(); };
		timer.Tick += delegate {
			double ms = elapsed.Elapsed.TotalMilliseconds;
			// Once the fade has started, each tick only waits for the 1980 ms limit.
			if (transitioning) { if (ms >= 1980) finish(); return; }
			status.Text = locatingBve ? "BVEを探しています" : busy ? "パソコンを調べています" : "画面を開いています";
			// The main window stays hidden for at least 1000 ms. While the search is still running
			// and the user has not clicked or pressed a key, it stays hidden up to 1750 ms.
			if (ms < 1000 || ((!skip) && locatingBve && ms < 1750)) return;
			transitioning = true;
			// The main window is shown without activation and with transparent content, so the
			// splash stays in front during the fade.
			w.ShowActivated = false;
			content.Opacity = 0;
			w.Show();
			content.Opacity = 1;
			// The fade lasts 200 ms, or 80 ms after a skip, but never past 1980 ms. For example,
			// at 1100 ms it lasts 200 ms; at 1970 ms only 10 ms remain, which is under 16, so it
			// finishes at once.
			double remaining = Math.Min(skip ? 80 : 200, Math.Max(0, 1980 - elapsed.Elapsed.TotalMilliseconds));
			if (remaining < 16) { finish(); return; }
			TimeSpan duration = TimeSpan.FromMilliseconds(remaining);
			DoubleAnimation hide = new DoubleAnimation(1, 0, duration);
			hide.Completed += (sender, args) => finish();
			content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration));
			win.BeginAnimation(UIElement.OpacityProperty, hide);
		};
		win.MouseDown += (s, e) => skip = true;
		win.KeyDown += (s, e) => skip = true;
		// If the splash is closed before the fade, the main window is shown anyway. A visible main
		// window is then activated and the tutorial is queued.
		win.Closed += (s, e) => { timer.Stop(); if (!transitioning) w.Show(); if (w.IsVisible) { w.Activate(); w.Dispatcher.BeginInvoke(new Action(() => Tutorial(false))); } };
		win.Show();
		elapsed.Start();
		timer.Start();
	}

	/// <summary>
	/// External links ask for confirmation and show the full address before opening in the default
	/// handler.
	/// </summary>
	private void Link(Panel panel, string name, string url, bool external = false) {
		Button b = new Button { Content = name + "　↗", Margin = new Thickness(0, 4, 0, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Style = (Style)w.FindResource("link") };
		b.Click += (s, e) => {
			if (external && !Confirm("説明書のリンクです。配布元を確認して開きますか？\n" + url, "リンクを開く")) return;
			try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { Fail(ex); }
		};
		panel.Children.Add(b);
	}

	/// <summary>
	/// Picks a help page by substring of the check item's name. Anything not matched gets the
	/// simulator download page for the current version.
	/// </summary>
	private string HelpUrl(string key) {
		if (key.Contains("3.5")) return Net35;
		if (key.Contains("4.8")) return Net48;
		if (key.Contains("Visual")) return Vc;
		if (key.Contains("DirectX")) return Dx;
		return Major == 5 ? "https://bvets.net/jp/download/main5-8.html" : "https://bvets.net/jp/download/main6.html";
	}

	private void UpdateVersionPicker() {
		// The version box shows only outside guided mode, when the tabs are visible, and on the
		// check or library tab.
		Show("Version", !guided && UI<TabControl>("Tabs").Visibility == Visibility.Visible && (Tab == 0 || Tab == 2));
	}

	private void UpdateLaunchButton() {
		// Names the button after the recommended version, or the version in the box. A missing
		// version turns it into a check-the-install button.
		int target = recommendedVersion != 0 ? recommendedVersion : Major;
		ButtonOf("Install").Content = missingVersion != 0 ? "BVE本体を確認" : target == 5 ? "BVE 5.8を開く" : "BVE 6を開く";
	}

	/// <summary>
	/// Shows the missing-folder panel in place of the tabs when the scenario folder is gone. It
	/// returns true then, so callers stop.
	/// </summary>
	private bool NeedRoot() {
		bool missing = !Directory.Exists(Check.Root);
		Label("MissingPath").Text = Check.Root;
		Show("NeedFolder", missing);
		Show("Tabs", !missing);
		UpdateVersionPicker();
		return missing;
	}

	// －－ 起動後のインストール先変更

	private void ChooseRoot(bool standard, bool explain) {
		// `standard` uses the default folder, creating it if needed; otherwise the user picks a
		// folder. `explain` first shows the current location. After saving, the lists, preview and
		// checks are refreshed for the new root.
		if (busy) return;
		string root = Check.DefaultRoot;
		if (explain && !Confirm("シナリオフォルダを確認\n現在の場所\n" + Check.Root + "\n\nBVEで使っている場所と違う場合は、路線や車両が入ったフォルダを選んでください。", "別の場所を選ぶ")) return;
		if (!standard) {
			using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "路線や車両が入っているフォルダ（Scenarios）を選んでください。", SelectedPath = Directory.Exists(Check.Root) ? Check.Root : "", ShowNewFolderButton = false }) {
				if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
				root = dialog.SelectedPath;
			}
			// If the picked folder contains a Scenarios subfolder and is not itself named so, the
			// subfolder is used. For example, "D:\Data" holding "D:\Data\Scenarios" becomes the
			// latter.
			if (Directory.Exists(Path.Combine(root, "Scenarios")) && !Path.GetFileName(root).Equals("Scenarios", StringComparison.OrdinalIgnoreCase)) root = Path.Combine(root, "Scenarios");
		}
		if (!Confirm("この場所を使いますか？\n" + root + "\n\n路線・車両の一覧と、新しいデータのインストールに使います。BVE本体の設定は変わりません。" + (standard && !Directory.Exists(root) ? "\nフォルダを新しく作成します。" : ""), "この場所を使う")) return;
		try {
			// Any failure while preparing or saving the folder shows one message and leaves the
			// previous root in place.
			if (standard) { Safe.Plain(root); Directory.CreateDirectory(root); }
			Check.SaveRoot(root);
		} catch (Exception) { MessageBox.Show(w, "この場所を使えませんでした。ドライブ全体ではなく、開くことができるシナリオフォルダを選んでください。", w.Title); return; }
		Log("シナリオフォルダ " + Check.Root);
		// Read before NeedRoot updates the panel, so the tab jump below happens only when leaving
		// the missing-folder state.
		bool missing = UI<StackPanel>("NeedFolder").Visibility == Visibility.Visible;
		NeedRoot();
		preferredRoute = null;
		missingRoute = null;
		Label("HealthDetails").Text = "";
		Label("HealthSummary").Text = "";
		switching = true;
		if (missing) Tab = guided ? 0 : 1;
		switching = false;
		// A Ready preview is planned again against the new root. Any other non-empty result is
		// dropped back to the picker, because its plan used the old root.
		if (stage == Stage.Ready) PreviewData();
		else if (stage != Stage.Empty) { stage = Stage.Empty; Show("Result", false); Show("Picker", true); }
		if (Tab == 2) { UI<TextBox>("RouteFilter").Clear(); UI<TextBox>("CarFilter").Clear(); Scan(); }
		else Diagnose();
	}

	// －－ ようこそ

	private void SetWelcome(bool missing) {
		// Switches between the welcome screen and the tabs, always hiding the missing-folder
		// panel.
		Show("NeedFolder", false);
		Show("Welcome", missing);
		Show("Tabs", !missing);
		UpdateVersionPicker();
	}

	/// <summary>
	/// Guided mode hides every tab after the first.
	/// </summary>
	private void Guide(bool on) {
		TabControl tabs = UI<TabControl>("Tabs");
		for (int i = 1; i < tabs.Items.Count; i++) ((TabItem)tabs.Items[i]).Visibility = on ? Visibility.Collapsed : Visibility.Visible;
		UpdateVersionPicker();
	}

	/// <summary>
	/// Prefers version 6, then 5. It returns 0 when the lookup finds neither.
	/// </summary>
	private static int Detect(Func<int, string> lookup) { return lookup(6) != "" ? 6 : lookup(5) != "" ? 5 : 0; }

	/// <summary>
	/// Lets the user point at the executable. RememberBve returns the detected major version, or 0
	/// for an unrecognised file.
	/// </summary>
	private void LocateBve() {
		if (busy) return;
		OpenFileDialog dialog = new OpenFileDialog { Title = "BVEのフォルダから BveTs.exe を選んでください", Filter = "BVE本体（BveTs.exe）|BveTs.exe", CheckFileExists = true, Multiselect = false, RestoreDirectory = true, InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer) };
		pickingBve = true;
		try { if (dialog.ShowDialog(w) != true) return; }
		finally { pickingBve = false; }
		int v;
		try { v = Check.RememberBve(dialog.FileName); }
		catch (Exception) { MessageBox.Show(w, "場所を保存できませんでした。空き容量を確認して、もう一度選んでください。", w.Title); return; }
		if (v == 0) { MessageBox.Show(w, "BVE本体を確認できませんでした。BVE 5.8 または 6 のフォルダにある「BveTs.exe」を選んでください。", w.Title); return; }
		Log("BVE " + v + " の場所を保存 " + dialog.FileName);
		// Finding the version an archive needed turns it into the recommended one.
		if (missingVersion == v) { missingVersion = 0; recommendedVersion = v; }
		// On the setup screen, this rechecks that version's prerequisites and stays there.
		if (setupVisible) {
			SetSetupVersion(v);
			StartupCheck(true);
			return;
		}
		exe = null;
		guided = false;
		// The version and tab changes happen under switching, so their handlers stay quiet and
		// Diagnose runs once below.
		switching = true;
		SetWelcome(false);
		Guide(false);
		Box("Version").SelectedIndex = v == 5 ? 1 : 0;
		Tab = 0;
		switching = false;
		Label("HealthDetails").Text = "";
		Label("HealthSummary").Text = "";
		Show("Choose", true);
		Show("Health", true);
		if (stage == Stage.Ready) PreviewData();
		if (!NeedRoot()) Diagnose();
	}

	/// <summary>
	/// Holds "used" or "pending" followed by the version digit, read at the next startup.
	/// </summary>
	private string SetupHistory { get { return Path.Combine(Check.SettingsFolder, "setup-state.txt"); } }

	/// <summary>
	/// Skips the write when the stored text is unchanged. Failures are only logged.
	/// </summary>
	private void RememberSetup(string state) {
		try {
			if (File.Exists(SetupHistory) && File.ReadAllText(SetupHistory) == state) return;
			Directory.CreateDirectory(Check.SettingsFolder);
			File.WriteAllText(SetupHistory, state);
		} catch (Exception ex) { Log("準備状況を保存できませんでした。" + ex.Message); }
	}

	private void SetSetupVersion(int v) {
		setupMajor = v;
		setupChanging = true;
		Box("SetupVersion").SelectedIndex = v == 5 ? 1 : 0;
		setupChanging = false;
	}

	/// <summary>
	/// Opens the normal tabs on the installer tab for version `v`. Handlers are suppressed during
	/// the changes, and the check runs once at the end.
	/// </summary>
	private void EnterData(int v) {
		setupVisible = false;
		guided = false;
		switching = true;
		SetWelcome(false);
		Guide(false);
		Box("Version").SelectedIndex = v == 5 ? 1 : 0;
		Show("Choose", true);
		Show("Health", true);
		Tab = 1;
		switching = false;
		if (!NeedRoot()) Diagnose();
	}

	/// <summary>
	/// On first run it loads the saved root and setup history, then searches for an install.
	/// `retry` skips that and only rechecks the prerequisites for setupMajor. The setup screen
	/// appears when nothing is found, when history says setup was pending, or when anything fails.
	/// </summary>
	private async void StartupCheck(bool retry) {
		if (busy) return;
		Lock(true);
		UI<Grid>("Body").IsEnabled = false;
		Label("Status").Text = retry ? "必要なソフトを確認しています。" : "BVEを探しています。";
		int v = setupMajor;
		string history = "";
		bool onboard = retry;
		List<string[]> results = null;
		try {
			await Task.Run(() => {
				if (!retry) {
					try { Check.Root = Check.ReadRoot(); } catch (Exception ex) { Log(ex.Message); }
					try { if (File.Exists(SetupHistory)) history = File.ReadAllText(SetupHistory); } catch (Exception ex) { Log(ex.Message); }
					// 検索の途中で閉じられたとき、決まったバージョンで説明に戻す
					if (history == "pending5" || history == "pending6") { v = history.EndsWith("5") ? 5 : 6; onboard = true; }
					else {
						// Searches both versions, and a found install becomes the version to use.
						int found = Detect(Check.FindBve);
						if (found != 0) v = found;
						else {
							onboard = true;
							// Counts as lost when earlier history says the app was used, or a
							// saved location file exists for either version.
							setupLost = history.StartsWith("used") || File.Exists(Check.LocationFile(5)) || File.Exists(Check.LocationFile(6));
							// Falls back to version 5 when history says so, or when there is no
							// history and only a version-5 location file is found.
							if (history == "used5" || (history == "" && File.Exists(Check.LocationFile(5)))) v = 5;
						}
					}
				}
				// The full prerequisite check runs only when the setup screen will be shown.
				if (onboard) results = Check.Run(v, true);
			});
		} catch (Exception ex) { Log(ex.Message); onboard = true; }
		// Clearing this lets the splash go on to the main window.
		locatingBve = false;
		Lock(false);
		UI<Grid>("Body").IsEnabled = true;
		Label("Status").Text = "";
		// A found install is recorded as used, and the normal tabs open directly.
		if (!onboard) {
			RememberSetup("used" + v);
			EnterData(v);
			return;
		}
		if (results == null) {
			Label("Status").Text = "BVEの場所を確認できませんでした。もう一度確認してください。";
			results = new List<string[]>();
		}
		RenderSetup(v, results, setupLost);
		// A lost state is not written, so the stored history keeps its earlier value.
		if (!setupLost) RememberSetup((setupComplete ? "used" : "pending") + v);
	}

	/// <summary>
	/// Lists the prerequisites for version `v`: four items for 6, including the 64-bit runtime, and
	/// three for 5. An item counts as present when a row with its name is marked "○". Titles,
	/// buttons and the progress bar follow the found count. For example, 3 of 4 found gives "3 / 4"
	/// and a bar scaled to 0.75.
	/// </summary>
	private void RenderSetup(int v, List<string[]> results, bool lost) {
		SetSetupVersion(v);
		setupVisible = true;
		SetWelcome(true);
		string version = v == 5 ? "BVE 5.8" : "BVE 6";
		List<string> items = new List<string> { "BVE Trainsim" };
		if (v == 6) items.Add("Visual C++ x64");
		items.Add("DirectXランタイム");
		items.Add(v == 5 ? ".NET Framework 3.5" : ".NET Framework 4.8");
		Func<string, bool> ok = key => results.Any(r => r[1] == key && r[0] == "○");
		int count = items.Count(ok);
		firstMissing = items.FirstOrDefault(key => !ok(key));
		// Whether the simulator row passed; this decides which buttons and intro text appear.
		setupBody = ok(items[0]);
		setupComplete = count == items.Count;
		// 見つかっているのに後から説明へ戻さない
		setupLost = lost && !setupBody;
		if (setupBody) ConnectionCard("Ready", v); else Show("ReadyCard", false);
		Label("SetupTitle").Text = setupComplete ? "さあ、運転を始めましょう。" : setupLost ? "前回使用したBVEが見つかりません。" : "ようこそ！BVEの世界へ";
		Label("SetupIntro").Text = setupComplete ? "必要なソフトがそろいました。好きな路線や車両を追加してみましょう。" : setupLost ? "ドライブの接続を確認するか、BVE本体の場所を選んでください。" : setupBody ? "あと少しです。下の一覧で、まだ準備できていないソフトを確認しましょう。" : v == 6 && ok("Visual C++ x64") ? "公式サイトのZIPを展開し、「BveTs6Setup」をダブルクリックしてください。" : "公式サイトから" + version + "をダウンロードして、ZIPファイルを展開してください。";
		ButtonOf("Official").Content = setupComplete ? "データインストーラを開く　→" : setupLost ? "BVE本体の場所を選ぶ" : setupBody ? "不足しているソフトの手順を見る" : "BVEをインストールする　↗";
		ButtonOf("Locate").Content = setupComplete || setupBody ? "動作環境を確認する　›" : setupLost ? "公式サイトを開く　↗" : "すでにインストールしていますか？　›";
		Label("SetupCaption").Text = version + " に必要なソフト";
		Label("ReadyCount").Text = count + " / " + items.Count + "　確認済み";
		((ScaleTransform)UI<Border>("SetupProgress").RenderTransform).ScaleX = (double)count / items.Count;
		Label("SetupNote").Text = setupComplete ? "必要なソフトがすべてそろっています。" : "インストール後、この画面に戻ると自動で確認します。";
		StackPanel panel = UI<StackPanel>("Prereq");
		panel.Children.Clear();
		foreach (string key in items) {
			bool good = ok(key);
			// Shown as uncertain when no row for the item has a mark other than "△", which covers
			// both a missing row and one marked only uncertain.
			bool unknown = !results.Any(r => r[1] == key && r[0] != "△");
			bool bve = key == "BVE Trainsim";
			bool vc = key == "Visual C++ x64";
			bool dx = key == "DirectXランタイム";
			DockPanel row = new DockPanel { MinHeight = 72 };
			row.Children.Add(new TextBlock { Text = good ? "○" : unknown ? "△" : "×", Foreground = ColorOf(good ? "#21815F" : unknown ? Amber : "#FF4B00"), FontWeight = FontWeights.Medium, FontSize = 26, Width = 42, VerticalAlignment = System.Windows.VerticalAlignment.Center });
			Button action = new Button { Content = good ? "インストール済み" : unknown ? "確認方法を見る" : bve ? "公式サイトを開く　↗" : "手順を見る　›", VerticalAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(14, 7, 14, 7) };
			action.Style = good ? (Style)w.FindResource("link") : (Style)w.FindResource(typeof(Button));
			// Rows already satisfied get a plain label that cannot be clicked or focused.
			if (good) { action.Foreground = ColorOf("#217558"); action.IsHitTestVisible = false; action.Focusable = false; }
			else action.Click += (s, e) => SetupHelp(key);
			DockPanel.SetDock(action, Dock.Right);
			row.Children.Add(action);
			StackPanel text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
			text.Children.Add(new TextBlock { Text = bve ? "BVE本体" : vc ? "BVEの起動を支えるソフト（Visual C++）" : dx ? "映像や音のためのソフト" : "BVEを動かすための基本ソフト", FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
			string detail = bve ? "BVE Trainsim " + (v == 5 ? "5.8" : "6") : vc ? (good ? "BVE 6 に同梱されている64ビット版" : "展開したフォルダの「VC_redist.x64」をダブルクリックします。") : dx ? "DirectX End-User Runtime" : "Microsoft " + key;
			text.Children.Add(new TextBlock { Text = unknown ? "確認できませんでした。" + detail : detail, Foreground = ColorOf("#666"), FontSize = 12, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
			row.Children.Add(text);
			// The separator line is left off the last row.
			panel.Children.Add(new Border { Child = row, BorderThickness = new Thickness(0, 0, 0, key == items.Last() ? 0 : 1), BorderBrush = ColorOf("#EBEBEB") });
		}
	}

	/// <summary>
	/// The simulator item opens its download page straight away. The other items first show a short
	/// explanation and open their page only when confirmed.
	/// </summary>
	private void SetupHelp(string key) {
		string url = setupMajor == 5 ? "https://bvets.net/jp/download/main5-8.html" : "https://bvets.net/jp/download/main6.html";
		try {
			if (key != "BVE Trainsim") {
				string text;
				if (key == "Visual C++ x64") text = "BVEの起動に必要なソフト\nBVE 6のZIPを展開し、「VC_redist.x64」をダブルクリックします。画面の案内に従ってインストールしてください。\n「セットアップの変更」と表示されたら、すでに入っています。";
				else if (key == "DirectXランタイム") { url = Dx; text = "映像や音のためのソフト\nMicrosoftのページで「ダウンロード」を押し、保存したファイルを開いて画面の案内に従ってください。"; }
				else if (setupMajor == 5) { url = Net35; text = "BVE 5.8に必要な基本ソフト\nMicrosoftの手順に沿って .NET Framework 3.5 を有効にしてください。"; }
				else { url = Net48; text = "BVE 6に必要な基本ソフト\nMicrosoftのページで .NET Framework 4.8 のランタイムを選び、ダウンロードしたファイルを開いてください。"; }
				if (!Confirm(text, "公式ページを開く")) return;
			}
			Process.Start(url);
		} catch (Exception ex) { Fail(ex); }
	}

	private void WireSetup() {
		Box("SetupVersion").SelectionChanged += (s, e) => {
			// Index 1 selects version 5 and any other index 6. Prerequisites are rechecked only
			// when the user changed the box on the visible setup screen.
			if (setupVisible && !setupChanging && !busy) { setupMajor = Box("SetupVersion").SelectedIndex == 1 ? 5 : 6; StartupCheck(true); }
		};
		Click("Locate", () => {
			// When the simulator is found, this leaves setup for the check tab of that version.
			// Handlers are suppressed and Diagnose is called directly.
			if (setupBody) { setupVisible = false; switching = true; SetWelcome(false); Box("Version").SelectedIndex = setupMajor == 5 ? 1 : 0; Tab = 0; switching = false; UpdateVersionPicker(); Diagnose(); return; }
			if (setupLost) { SetupHelp("BVE Trainsim"); return; }
			LocateBve();
		});
		Click("Official", () => {
			if (setupComplete) EnterData(setupMajor);
			else if (setupLost) LocateBve();
			else if (setupBody) SetupHelp(firstMissing);
			else SetupHelp("BVE Trainsim");
		});
		Click("Recheck", () => StartupCheck(true));
		// 公式インストーラーを別に開いて戻ってきたときに自動で確認する
		w.Activated += (s, e) => {
			// Rechecks on return to the window unless the executable picker is open, a job runs,
			// or any owned dialog is visible.
			if (setupVisible && !pickingBve && !busy && !w.OwnedWindows.Cast<Window>().Any(x => x.IsVisible)) StartupCheck(true);
		};
	}

	/// <summary>
	/// Runs the full data audit for the chosen version on a worker thread, then shows its summary
	/// and details and logs them.
	/// </summary>
	private void Health() {
		int v = Major;
		Audit audit = new Audit(Check.Root, v);
		Label("HealthDetails").Text = "";
		Label("HealthSummary").Text = "インストール済みデータを確認中…";
		Work("データを確認中…", audit.All, () => { Label("HealthSummary").Text = audit.CountSummary; string detail = string.Join("\n", audit.Details); Label("HealthDetails").Text = detail; Log(audit.Summary + "\n" + detail); });
	}

	/// <summary>
	/// Matches the pasted error text case-insensitively in a fixed order, and the first match wins.
	/// For example, "Cannot load." reaches the third pattern. Empty text clears both lines and
	/// hides the Review button.
	/// </summary>
	private void Explain(string text) {
		string cause = "", next = "";
		if (!string.IsNullOrWhiteSpace(text)) {
			if (Regex.IsMatch(text, "(?i)Direct3D|D3D|DirectX|画面が映らない")) { cause = "画面の表示に必要なソフトを確認しましょう"; next = "必要なソフトが不足している可能性があります。\nすべてそろっている場合は、パソコンの更新を確認してください。"; }
			else if (Regex.IsMatch(text, "(?i)not found|見つかりません|could not find|見つから")) { cause = "ファイルが不足している可能性があります"; next = "「データの参照先を確認」で不足ファイルを確認し、配布元から入手してください。"; }
			else if (Regex.IsMatch(text, "(?i)cannot load|読み込めない")) { cause = "路線に必要なデータを確認しましょう"; next = "車両や共通素材が不足しているか、BVEのバージョンが違う可能性があります。"; }
			else { cause = "この表示だけでは原因を確認できませんでした"; next = "「BVE動作環境チェック」で不足がないか調べてください。解決しないときは、配布元に表示の内容を伝えてください。"; }
		}
		// Only the missing-file and route-data causes contain these words, so only they send
		// Review to the data audit.
		reviewData = cause.Contains("ファイル") || cause.Contains("路線");
		ButtonOf("Review").Content = reviewData ? "データの参照先を確認" : "BVE動作環境チェックを開く";
		Label("Cause").Text = cause;
		Label("Next").Text = next;
		Show("Review", next != "");
	}

	/// <summary>
	/// Resolves the route's Image entry inside its scenario, accepting only common image
	/// extensions. Files over 33554432 bytes (32 MiB) are skipped. Images are decoded at 224 pixels
	/// wide, cached per path and frozen. Any error gives no thumbnail.
	/// </summary>
	private static object ReadThumbnail(Data route, Dictionary<string, object> cache) {
		try {
			string value = Safe.Resolve(route.Root, route.PathName, route.Get("Image").Trim('"'));
			if (value == null || !Regex.IsMatch(value, @"(?i)\.(jpe?g|bmp|png|gif|tiff?)$")) return null;
			object saved;
			if (cache.TryGetValue(value, out saved)) return saved;
			using (FileStream stream = File.OpenRead(value)) {
				if (stream.Length > 33554432L) return null;
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				image.StreamSource = stream;
				// OnLoad reads the whole stream during EndInit, so the stream can be closed when
				// the using block ends.
				image.CacheOption = BitmapCacheOption.OnLoad;
				image.DecodePixelWidth = 224;
				image.EndInit();
				image.Freeze();
				cache[value] = image;
				return image;
			}
		} catch (Exception) { return null; }
	}

	/// <summary>
	/// Writes seven lines: the version, the route and vehicle paths relative to the root, both
	/// filters, and two fixed "False" lines. Substring skips the root and the separator after it.
	/// </summary>
	private void SaveProfile() {
		Data route = List("Routes").SelectedItem as Data;
		Data car = List("Cars").SelectedItem as Data;
		if (route == null || car == null) { Label("Status").Text = "路線と車両を選んでから保存してください。"; return; }
		SaveFileDialog dialog = new SaveFileDialog { FileName = "BVE Navi 組み合わせ.bvenavi", Filter = "BVE Navi|*.bvenavi" };
		if (dialog.ShowDialog(w) != true) return;
		File.WriteAllLines(dialog.FileName, new[] { Major.ToString(), route.PathName.Substring(Check.Root.Length + 1), car.PathName.Substring(Check.Root.Length + 1), UI<TextBox>("RouteFilter").Text, UI<TextBox>("CarFilter").Text, "False", "False" }, Encoding.UTF8);
		Label("Status").Text = "組み合わせを保存しました。";
	}

	private void LoadProfile() {
		OpenFileDialog dialog = new OpenFileDialog { Filter = "BVE Navi|*.bvenavi" };
		if (dialog.ShowDialog(w) != true) return;
		// Oversized files throw, and the Click wrapper reports the failure.
		if (new FileInfo(dialog.FileName).Length > 16384L) throw new InvalidDataException();
		string[] lines = File.ReadAllLines(dialog.FileName);
		// Anything but exactly seven lines, or a different version from the one in the box, is
		// refused with a message.
		if (lines.Length != 7 || lines[0] != Major.ToString()) { Label("Status").Text = "この組み合わせを開けません。BVEの種類と保存したファイルを確認してください。"; return; }
		Func<Data, int, bool> same = (d, i) => string.Equals(d.PathName.Substring(Check.Root.Length + 1), lines[i], StringComparison.OrdinalIgnoreCase);
		Data route = library.FirstOrDefault(d => d.Kind == "scenario" && same(d, 1));
		Data car = library.FirstOrDefault(d => d.Kind == "vehicle" && same(d, 2));
		if (route == null || car == null) { Label("Status").Text = "路線か車両が見つかりません。先にデータをインストールしてください。"; return; }
		// Setting the filters rebuilds both lists through their handlers before the saved pair is
		// selected. The last line reports whether the car is still selectable under those filters.
		UI<TextBox>("RouteFilter").Text = lines[3];
		UI<TextBox>("CarFilter").Text = lines[4];
		List("Routes").SelectedItem = route;
		List("Cars").SelectedItem = car;
		Label("Status").Text = List("Cars").SelectedItem == car ? "選びました。追加または変更を選んでください。" : "選べませんでした。検索する言葉を確認してください。";
	}

	/// <summary>
	/// Reverses the last finished install. Undo returns the files it kept because they were changed
	/// or in use, and those are listed.
	/// </summary>
	private void Undo() {
		if (previous == null || busy || !Confirm(Path.GetFileName(previous.FileName) + "\n今回インストールした" + previous.Installed.Count + "件を戻しますか？\n後で変更したファイルは残します。", "元に戻す")) return;
		Package package = previous;
		List<string> kept = null;
		Work("戻しています。", () => kept = package.Undo(t => Log(t)), () => { Result(Stage.Empty, "元に戻しました", kept.Count == 0 ? "今回のインストールを取り消しました。" : kept.Count + "件は変更されたか使用中のため残しました。詳細を確認してください。", "", kept.Count == 0 ? Tick : Warn, kept.Count == 0 ? Green : Amber); if (kept.Count > 0) Details("残したファイル", kept); previous = null; Show("Undo", false); });
	}

	private void Wire() {
		Click("PickRoot", () => ChooseRoot(false, false));
		Click("DefaultRoot", () => ChooseRoot(true, false));
		// All three buttons open the same explain-then-pick flow.
		foreach (string n in new[] { "FindEmpty", "FindRoute", "ChangeRoot" }) Click(n, () => ChooseRoot(false, true));
		WireSetup();
		Click("ChangeLocation", LocateBve);
		Click("Problem", () => Tab = 0);
		Click("Health", Health);
		Click("Undo", Undo);
		Click("SaveProfile", SaveProfile);
		Click("LoadProfile", LoadProfile);
		// Launches the selected route with the vehicles it already lists, after a confirmation.
		Click("Play", () => { Data route = List("Routes").SelectedItem as Data; if (route != null && Confirm("現在の車両で「" + route.Name + "」を開きますか？", "BVEを開く")) Launch(route.PathName); });
		Click("LoadError", () => Explain("Cannot load."));
		Click("DisplayError", () => Explain("画面が映らない"));
		UI<TextBox>("ErrorText").TextChanged += (s, e) => Explain(UI<TextBox>("ErrorText").Text);
		// switching stops the tab handler's own Diagnose, so only the check chosen by Explain
		// runs.
		Click("Review", () => { switching = true; Tab = 0; switching = false; if (reviewData) Health(); else Diagnose(); });
	}

	/// <summary>
	/// Chooses the final result. Any missing vehicles lead to the NeedCars stage with the list of
	/// needed cars; otherwise the Done stage is shown. The details list skipped and restricted
	/// files first, then audit findings, then installed entries. This install becomes the one Undo
	/// reverses.
	/// </summary>
	private void Finish(Dictionary<string, string> plan, Audit audit) {
		int installed = pkg.Installed.Count;
		bool partial = pkg.Skipped.Count > 0 || pkg.Restricted.Count > 0;
		string summary = "BVEのシナリオフォルダに保存しました。";
		if (pkg.Skipped.Count > 0) summary += "\nスキップしたファイル " + pkg.Skipped.Count + "件\n" + Path.GetFileName(pkg.Skipped.First().Key) + "　" + pkg.Skipped.First().Value;
		if (pkg.Restricted.Count > 0) summary += "\n制限が残ったファイルが" + pkg.Restricted.Count + "件あります。配布元に確認してください。";
		if (audit.Summary != "") summary += "\n\n" + audit.Summary;
		string name = Path.GetFileNameWithoutExtension(pkg.FileName);
		string caption = Check.Root + "\nインストール済み " + installed + "件　／　スキップ " + pkg.Skipped.Count + "件";
		var rest = pkg.Skipped.Select(p => p.Key + "　" + p.Value).Concat(pkg.Restricted.Select(p => p.Key + "　" + p.Value)).Concat(audit.Details).Concat(pkg.Installed.Keys);
		if (audit.MissingVehicles.Count > 0) {
			// The first affected route is remembered, so the Other button can open it in the
			// library.
			missingRoute = audit.Affected.FirstOrDefault();
			string text = "この路線を運転するには、車両が必要です。";
			text += "\n車両データを追加するか、すでにある車両を選んでください。";
			if (pkg.Skipped.Count > 0) text += "\n" + pkg.Skipped.Count + "件をスキップしました。理由は「詳細」で確認できます。";
			// Adds a note when there are restricted files, wrong references, or missing items
			// beyond the vehicles.
			if (pkg.Restricted.Count > 0 || audit.Wrong.Count > 0 || audit.Missing.Count > audit.MissingVehicles.Count) text += "\nほかにも確認が必要なデータがあります。詳細を確認してください。";
			Result(Stage.NeedCars, Audit.VehicleAlert, text, "車両データをインストール", Warn, Red);
			Show("CarsNeeded", true);
			Label("CarsNeeded").Text = audit.VehicleList;
			Badge("Count", "「" + name + "」" + (partial ? "の一部" : "") + "をインストールしました", Ink);
			ButtonOf("Other").Content = "別の車両を選ぶ";
			rest = new[] { summary }.Concat(rest);
		} else {
			missingRoute = null;
			// A partial install or any audit finding drops the tick and green colour, so the
			// result reads as needing review.
			bool review = partial || audit.Missing.Count > 0 || audit.Wrong.Count > 0;
			Result(Stage.Done, (pkg.Restricted.Count > 0 ? "制限が残っているファイルがあります" : "「" + name + "」" + (partial ? "の一部" : "") + "をインストールしました"), summary, "インストール完了", review ? "" : Tick, review ? Ink : Green);
			Badge("Count", installed + "件", review ? Ink : Green);
		}
		Show("Count", true);
		Details(caption, rest);
		Log(summary + "\n" + string.Join("\n", audit.Details));
		previous = pkg;
		Show("Undo", true);
	}

	private void PreviewData() {
		Dictionary<string, string> plan = pkg.Plan(Check.Root, prefix);
		// Approves every planned entry whose destination is allowed, ignoring case. Only approved
		// entries are installed and counted.
		pkg.Approved = new HashSet<string>(plan.Where(p => pkg.Allowed(p.Value)).Select(p => p.Key), StringComparer.OrdinalIgnoreCase);
		int count = pkg.Approved.Count;
		int plugins = pkg.Approved.Count(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
		// When nothing can be installed, every entry gets a reason: an existing destination or the
		// package's skip reason. The failure view then shows them all.
		if (count == 0) {
			// 1つも入れられない理由をそのまま見せる
			Package.Conflict all = new Package.Conflict();
			foreach (var item in plan) all.Reasons[item.Key] = File.Exists(item.Value) || Directory.Exists(item.Value) ? "同じ名前のファイルがあります。先に別の場所へ移してください。" : Package.SkipReason(item.Value);
			Trouble(all, plan);
			return;
		}
		string title = kind == "共通素材" ? kind : kind == "路線と車両" ? "路線と車両" : kind + "データ";
		title += "をインストールしますか？";
		string question = "BVEのシナリオフォルダに保存します。";
		string button = "インストールする";
		// Only one advisory line is shown, chosen in order: plugin warnings, then a missing
		// version, then a recommended version, then mixed old and new data.
		if (pkg.PluginWarnings.Count > 0) question = "プラグインの種類が合っていません。配布元で対応するバージョンを確認してください。";
		else if (missingVersion != 0) { string target = missingVersion == 5 ? "BVE 5.8" : "BVE 6"; question = target + "がインストールされていません。データは先にインストールできます。"; }
		else if (recommendedVersion != 0) question = "このデータは" + (recommendedVersion == 5 ? "BVE 5.8" : "BVE 6") + "向けのようです。";
		else if (pkg.Old && pkg.Modern) question = "BVE 5向けのデータも含まれています。";
		// Counts entries skipped for reasons other than an existing destination; existing ones are
		// counted separately below. For example, three such entries show the first file name,
		// "ほか2件" and the first reason.
		List<KeyValuePair<string, string>> skipped = plan.Where(p => !pkg.Approved.Contains(p.Key) && !File.Exists(p.Value) && !Directory.Exists(p.Value)).ToList();
		if (skipped.Count > 0) question += "\n" + Path.GetFileName(skipped[0].Key) + (skipped.Count > 1 ? " ほか" + (skipped.Count - 1) + "件" : "") + "\u3000" + Package.SkipReason(skipped[0].Value);
		int existing = plan.Values.Count(path => File.Exists(path) || Directory.Exists(path));
		if (existing > 0) question += "\n同じ名前のファイルが" + existing + "件あります。今のファイルをそのまま残します。";
		question += "\nインストールするファイルは" + count + "件です。";
		Result(Stage.Ready, title, question, button, "", Ink);
		Label("ArchiveName").Text = Path.GetFileName(last);
		Show("PreviewLabel", true);
		StackPanel extracted = UI<StackPanel>("Extracted");
		if (pkg.Notes.Count > 0) extracted.Children.Add(new TextBlock { Text = "説明書より\n" + string.Join("\n", pkg.Notes), TextWrapping = TextWrapping.Wrap, FontSize = 13 });
		foreach (string link in pkg.Links) Link(extracted, "説明書のリンク　" + new Uri(link).Host, link, true);
		var rest = plan.Where(p => !pkg.Approved.Contains(p.Key)).Select(p => p.Key + "　" + Package.SkipReason(p.Value));
		string caption = "インストール先　" + Check.Root + "\nインストールするファイル " + count + "件（DLL " + plugins + "件）　インストールしないファイル " + (plan.Count - count) + "件";
		// Lists plugin warnings first, then each entry left out with its reason, then the
		// destination of each approved entry.
		Details(caption, pkg.PluginWarnings.Concat(rest).Concat(plan.Where(p => pkg.Approved.Contains(p.Key)).Select(p => p.Value)));
	}

	/// <summary>
	/// Shows one candidate, and either the final candidate or a button that replaces the options
	/// with the next candidate. With 3 labels the buttons are 1 and more, then 2 and 3; with 2
	/// labels they are simply 1 and 2.
	/// </summary>
	private void BinaryChoices(string[] choices, int index, Action<string> selected) {
		Option(choices[index], () => selected(choices[index]));
		if (index + 2 == choices.Length) {
			Option(choices[index + 1], () => selected(choices[index + 1]));
			return;
		}
		Option("ほかの候補を見る", () => { UI<StackPanel>("Options").Children.Clear(); BinaryChoices(choices, index + 1, selected); });
	}

	private async void CheckUpdate(bool manual) {
		// A manual request made while a check runs is queued, and the running check then treats
		// itself as manual.
		if (checkingUpdate) { if (manual) manualQueued = true; return; }
		checkingUpdate = true;
		try {
			// The automatic check waits 2.5 seconds and stops if the window is no longer visible.
			if (!manual) await Task.Delay(2500);
			if (manualQueued) { manual = true; manualQueued = false; }
			if (!w.IsVisible) return;
			// Fetches only when manual or when Releases.Due says a check is due. Any exception
			// gives null, which the code treats as a failed check.
			string latest = await Task.Run(() => { try { return manual || Releases.Due(Check.SettingsFolder, DateTime.UtcNow) ? Releases.Fetch() : null; } catch { return null; } });
			if (!w.IsVisible) return;
			Button notice = UI<Button>("UpdateNotice");
			if (latest != null) {
				// A non-null result updates the notice: an empty result hides it, any other result
				// shows the version.
				notice.Visibility = latest == "" ? Visibility.Collapsed : Visibility.Visible;
				notice.Content = "Ver " + latest + " の更新内容を見る";
			}
			// Only manual checks report back: a failure message, an up-to-date message, or an
			// offer to open the release notes.
			if (manual || manualQueued) {
				if (string.IsNullOrEmpty(latest)) MessageBox.Show(w, latest == null ? "更新情報を確認できませんでした。時間をおいてもう一度お試しください。" : "最新のバージョンです。", "BVE Navi");
				else if (MessageBox.Show(w, "Ver " + latest + " が公開されました。公式サイトで更新内容を見ますか？", "BVE Navi", MessageBoxButton.YesNo) == MessageBoxResult.Yes) OpenUpdates();
			}
		} finally { checkingUpdate = false; manualQueued = false; }
	}

	/// <summary>
	/// If the address cannot be opened, the user is told to open it in a browser themselves.
	/// </summary>
	private void OpenUpdates() {
		try { Process.Start(new ProcessStartInfo("https://elneren.example/bve-navi/") { UseShellExecute = true }); } catch { MessageBox.Show(w, "公式サイトを開けませんでした。ブラウザーで https://elneren.example/bve-navi/ を開いてください。"); }
	}
}
