/*
 * Finds installed simulator executables, checks whether the connection plugin beside each one
 * matches the bundled copy, and guides the user through adding it. Prompt shows a dialog with one
 * entry per found version. When the plugin is missing, it starts an elevated instance of this
 * program with --connect and the executable path. Install checks the executable, a registry value
 * and the target folder, then hands the copy to Commit, which records the target in an ini, keeps
 * a one-time backup of an earlier plugin and swaps the file in through a temporary copy. Received
 * writes a proof file that lifts State from 1 to 2.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.ComponentModel;
using System.Text;
using Microsoft.Win32;

static class Connection {
    const string Dll="PanelViewConnection.dll";
    static string Home=AppDomain.CurrentDomain.BaseDirectory;
    static string Source=Path.Combine(Home,Dll);

    public static string Name(int major) {return major == 5 ? "BVE 5.8" : "BVE 6";}
    public static string Find(int major){
        try{
            // Takes the text after the last full-width bar on each line of the search result and
            // returns the first one whose detected major version is the requested one; no match or
            // any exception gives null.
            return Check.FindBve(major).Split('\n').Select(x=>x.Split('｜').Last().Trim()).FirstOrDefault(x=>Check.BveVersion(x)==major);
        }catch{return null;}
    }
    public static string Target(string exe){return Path.Combine(Path.GetDirectoryName(exe),"Input Devices",Dll);}
    static string Digest(string file){using(var hash=SHA256.Create())using(var input=File.OpenRead(file))return BitConverter.ToString(hash.ComputeHash(input));}
    static string Proof(int major){return Path.Combine(GuideBox.Root,"received-"+major+".txt");}
    /// <summary>
    /// Returns -1 without an executable and 0 when the plugin is absent, differs from the bundled
    /// copy or a check throws. It returns 2 when the proof file is at least as new as the plugin
    /// and holds exactly this path, otherwise 1, so replacing the plugin after a proof drops the
    /// state back to 1.
    /// </summary>
    internal static int State(string exe,int major){
        if(string.IsNullOrEmpty(exe))return -1;
        try{
            var file=Target(exe);
            if(!File.Exists(file)||Digest(file)!=Digest(Source))return 0;
            var mark=Proof(major);
            return File.Exists(mark)&&File.GetLastWriteTimeUtc(mark)>=File.GetLastWriteTimeUtc(file)&&File.ReadAllText(mark)==exe?2:1;
        }catch{return 0;}
    }
    internal static void Received(string host){
        try{
            int major=Check.BveVersion(host);
            // A proof is written only for the host that Find picks for its version and that
            // already has the matching plugin; errors are swallowed, leaving the state at 1.
            if(major!=0&&host==Find(major)&&State(host,major)==1){Directory.CreateDirectory(GuideBox.Root);File.WriteAllText(Proof(major),host);}
        }catch{}
    }
    internal static string Title(int state){return state==2?"✓  PanelView との接続を確認済み":state==1?"あと一歩です。BVEで接続を確認しましょう":"PanelView を使うには設定が必要です";}
    internal static string Tip(int state){return state==2?"このパソコンで計器のデータを受信できました。":state==1?"接続ファイルは追加済みです。BVEの設定で「入力デバイス」を開きます。":"メーターパネルを別画面に映せます。BVEだけで遊ぶ場合は、あとで設定できます。";}
    internal static string ActionText(int state){return state==1?"接続手順を見る":state==0?"PanelView を設定する":"設定を確認";}

    public static void Prompt(IWin32Window owner,int preferred=0,bool automatic=false){
        // Without a preferred version, 6 is listed before 5, and a version only gets an entry if
        // an executable was found.
        var majors=preferred==0?new[]{6,5}:new[]{preferred};
        var all=majors.Select(v=>new{V=v,Exe=Find(v)}).Where(x=>x.Exe!=null).ToList();
        if(all.Count==0){if(!automatic)MessageBox.Show(owner,"BVEが見つかりません。BVE Naviの動作環境チェックから、BVE本体の場所を選んでください。","PanelView");return;}
        if(automatic&&all.All(x=>State(x.Exe,x.V)==2))return;
        using(var dialog=new Form{Text="PanelView の接続設定",BackColor=Color.White,Font=new Font("Yu Gothic UI",11),StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(590,342),FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false}){
            GuideBox.SetIcon(dialog,5);
            var title=new Label{Left=26,Top=23,Width=535,Height=40,Font=new Font(dialog.Font.FontFamily,15,FontStyle.Bold)};
            var choice=new ComboBox{Top=74,Left=26,Width=531,DropDownStyle=ComboBoxStyle.DropDownList};
            foreach(var item in all)choice.Items.Add(Name(item.V)+"\u3000"+item.Exe);
            var body=new Label{Left=26,Top=125,Width=530,Height=130};
            var later=GuideBox.Btn("あとで",dialog.Close,120);later.SetBounds(224,276,115,42);
            var go=GuideBox.Btn("",()=>{},200,true);go.SetBounds(349,276,210,42);
            // Recomputes the state of the selected entry on each call, so the texts follow the
            // files on disk; the later button only shows while nothing is installed.
            Action update=()=>{
                var item=all[choice.SelectedIndex]; int state=State(item.Exe,item.V);
                title.Text=Title(state);
                body.Text=(state==0?Name(item.V)+" に接続用ファイルを追加します。\nBVEが開いている場合は、いったん閉じてください。\n\n設定後、BVEで入力デバイスを有効にします。":(state==2?"接続を確認できました。":"接続ファイルは追加済みです。")+"\n① BVEを開き、「設定」→「入力デバイス」を選びます。\n②「PanelViewConnection」にチェックを入れます。\n③ PanelViewを開いた状態でシナリオを開きます。");
                go.Text=state==2?"完了":state==0?"PanelView を設定する":"手順を確認しました";
                later.Visible=state==0;
            };
            // The handler is attached before the index is set, so selecting the first entry fills
            // the labels.
            choice.SelectedIndexChanged+=(_,__)=>update();choice.SelectedIndex=0;
            go.Click+=(_,__)=>{
                var item=all[choice.SelectedIndex];
                if(State(item.Exe,item.V)>0){dialog.Close();return;}
                try{
                    if(Process.GetProcessesByName("BveTs").Length>0){MessageBox.Show(dialog,"BVEが開いています。BVEを閉じてから、もう一度設定してください。");return;}
                    if(File.Exists(Target(item.Exe))&&MessageBox.Show(dialog,"以前の接続ファイルが見つかりました。元のファイルを保管して更新しますか？","PanelView",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
                    // The copy runs in a second, elevated instance of the program and this dialog
                    // waits for it; a nonzero exit code leaves the dialog unchanged.
                    var setup=new ProcessStartInfo(Path.Combine(Home,"BVE Navi.exe"),"--connect \""+item.Exe+"\""){Verb="runas",UseShellExecute=true};
                    using(var process=Process.Start(setup)){process.WaitForExit();if(process.ExitCode!=0)return;}
                    update();
                }catch(Win32Exception error){
                    // One native error code is passed over silently; any other failure to start
                    // the process is reported.
                    if(error.NativeErrorCode!=1223)MessageBox.Show(dialog,"設定を開始できませんでした。Naviを再インストールしてください。");
                }
            };
            dialog.Controls.AddRange(new Control[]{title,choice,body,later,go});
            dialog.ShowDialog(owner);
        }
    }

    /// <summary>
    /// Returns 0 after a completed copy, 2 when the user cancels the confirmation, and 1 after any
    /// exception, whose message is shown.
    /// </summary>
    public static int Install(string exe) {
        int major;
        try {
            major=Check.BveVersion(exe);
            if(major==0||!Supported(exe))throw new IOException("このバージョンには対応していません。BVE 5.8 または 6.0 の場所を確認してください。");
            // Reads the 32-bit registry view of the local machine hive and requires its Viewer
            // value to name PanelView.exe in this program's folder, ignoring case.
            using(var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry32))
            using(var navi=root.OpenSubKey(@"SOFTWARE\Pelvinia\BVE Navi"))
                if(navi==null||!string.Equals(navi.GetValue("Viewer") as string,Path.Combine(Home,"PanelView.exe"),StringComparison.OrdinalIgnoreCase))throw new IOException("専用セットアップでNaviをインストールしてから、もう一度設定してください。");
            string dst=Target(exe);
            Safe.Plain(Path.GetFullPath(dst));
            Safe.Plain(Source);
            if(!Directory.Exists(Path.GetDirectoryName(dst))||!File.Exists(Path.Combine(Path.GetDirectoryName(exe),"Mackoy.IInputDevice.dll")))throw new IOException("BVEの接続先が見つかりません。BVEを再インストールしてください。");
            if(MessageBox.Show(Name(major)+" に接続ファイルを追加しますか？\n\n"+dst,"PanelView",MessageBoxButtons.OKCancel)!=DialogResult.OK)return 2;
            Commit(Home,dst,major,Source);
            return 0;
        } catch(Exception error) {
            MessageBox.Show("設定できませんでした。\n"+error.Message+"\nBVEを閉じて、保存先を確認してください。","PanelView");
            return 1;
        }
    }

    static bool Supported(string exe){
        var info=FileVersionInfo.GetVersionInfo(exe);
        return new Version(info.FileMajorPart,info.FileMinorPart,info.FileBuildPart,info.FilePrivatePart).ToString()==(info.FileMajorPart==5?"5.8.7554.391":"6.0.7554.619");
    }
    internal static void Commit(string root,string dst,int major,string source){
        // Key is 0 for major 5 and 1 for major 6, so each version keeps its own ini and backup in
        // root.
        string key=(major-5).ToString(),ini=Path.Combine(root,"link"+key+".ini"),backup=Path.Combine(root,"original"+key+".bak");
        Safe.Plain(ini);Safe.Plain(backup);
        bool first=!File.Exists(ini);
        // On later runs the ini must name this exact target; it is read both as ANSI and as
        // UTF-16, and a case-insensitive File= line in either reading is enough.
        if(!first&&!File.ReadAllLines(ini,Encoding.Default).Concat(File.ReadAllLines(ini,Encoding.Unicode)).Any(s=>s.Equals("File="+dst,StringComparison.OrdinalIgnoreCase)))
            throw new IOException("以前の接続先と異なります。先にNaviを再インストールしてください。");
        if(!first&&File.Exists(dst)&&Digest(dst)==Digest(source))return;
        // The temporary copy sits beside the target so File.Replace and File.Move stay in one
        // folder, and its random suffix keeps it from clashing with leftovers.
        string next=dst+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            File.Copy(source,next);
            // The copy keeps the source's write time, so it is stamped now to stay newer than any
            // earlier proof.
            File.SetLastWriteTimeUtc(next,DateTime.UtcNow);
            if(first)using(var writer=new StreamWriter(new FileStream(ini,FileMode.CreateNew,FileAccess.Write),Encoding.Unicode))writer.Write("[Connection]\r\nFile="+dst+"\r\n");
            // If the swap fails on a first install, the catch removes the new ini so the next
            // attempt is again treated as first; the finally deletes any temporary copy left
            // behind.
            try{
                if(File.Exists(dst)){
                    if(first&&File.Exists(backup))throw new IOException("以前のバックアップが残っています。");
                    File.Replace(next,dst,first?backup:null);
                }else File.Move(next,dst);
            }catch{if(first)File.Delete(ini);throw;}
        }finally{if(File.Exists(next))File.Delete(next);}
    }
}
