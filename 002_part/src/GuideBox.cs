/*
 * Shows a one-time guide window for each of six tools, built from a pipe-separated text per tool,
 * and provides helpers the connection dialog also uses: the accent color, the per-user data
 * folder, button creation with error reporting, and icon loading. Open skips a guide whose
 * seen-marker exists unless forced, and writes the marker after the window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

class GuideBox : Form {
    public static Color Teal=Color.FromArgb(93,205,184);
    public static string Home=AppDomain.CurrentDomain.BaseDirectory;
    public static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Pelvinia","BVE Navi");
    /// <summary>
    /// Each entry, indexed by guide id 0 to 5, holds the window title, the heading and three step
    /// lines, separated by |.
    /// </summary>
    static string[] steps={"BVE動作環境チェック|BVEを始めよう|このパソコンで使えるBVEを自動で調べます。|足りないものがあれば、画面の案内に沿って準備します。|すでにある場合は「見つかりませんか？」から場所を選べます。","データインストーラ|路線や車両をインストールしよう|ZIP・7zを開かずに、この画面へドラッグします。|内容とインストール先を確かめます。|インストール後に、必要な車両がそろったか確認します。","路線と車両|運転したい車両を選ぼう|路線を選ぶと、指定されている車両がわかります。|車両を変えるときは一覧から選んで保存します。|別画面に計器を映すときは、上の「PanelMaker」を開きます。","PanelMaker|メーターパネルを別画面に映そう|「路線と車両」で選んだ車両か、車両ファイルを使います。|左右の表示器や速度計をひとつの枠で囲みます。|表示先を選んで保存し、PanelViewを開きます。","CabSight Maker|前方の見え方を調整しよう|調整したい車両を選びます。|左右の窓枠が見えるように、16:9の枠を動かします。|保存したらBVEでシナリオを開き直します。","PanelView|BVEと一緒に計器を表示しよう|BVEの設定で「入力デバイス」を開きます。|「PanelViewConnection」にチェックを入れ、シナリオを開きます。|計器を右クリックすると、この画面を編集できます。"};

    public static Button Btn(string text,Action action,int width=120,bool primary=false){
        var b=new Button(){Text=text,Width=width,Height=36,FlatStyle=FlatStyle.Flat,BackColor=primary?Teal:Color.White,ForeColor=Color.Black,Cursor=Cursors.Hand};
        b.FlatAppearance.BorderColor=primary?Teal:Color.Gainsboro;
        b.Click+=(_,__)=>{try{action();}catch(Exception error){MessageBox.Show(error.Message+"\nファイルの場所と書き込み権限を確認してください。","BVE Navi");}};
        return b;
    }

    public static void Open(IntPtr owner,int id,bool force=false){
        string mark=Path.Combine(Root,"guide-"+id+".seen");if(!force&&File.Exists(mark))return;
        using(var guide=new GuideBox(id))guide.ShowDialog(new Owner{Handle=owner});
        // A failed marker write is ignored, so the guide simply appears again next time.
        try{Directory.CreateDirectory(Root);File.WriteAllText(mark,"1");}catch(IOException){}catch(UnauthorizedAccessException){}
    }

    public static void SetIcon(Form form,int id){
        // Ids 3, 4 and 5 get their own icon and every other id gets the default name.
        string name=id==5?"PanelView":id==4?"CabSight Maker":id==3?"PanelMaker":"BVE Navi";
        // The icon is cloned because the one read from the stream is disposed at the end of the
        // using block.
        using(var r=typeof(GuideBox).Assembly.GetManifestResourceStream(name+".ico"))if(r!=null)using(var icon=new Icon(r,32,32))form.Icon=(Icon)icon.Clone();
    }

    public class Owner:IWin32Window{public IntPtr Handle{get;set;}}

    private GuideBox(int id){
        SetIcon(this,id);
        var g=steps[id].Split('|');
        Text=g[0]+"\u3000／\u3000使い方";BackColor=Color.White;StartPosition=FormStartPosition.CenterParent;Font=new Font("Yu Gothic UI",11);
        MaximizeBox=MinimizeBox=false;
        var flow=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(24,14,0,8)};Controls.Add(flow);
        flow.Controls.Add(new Label{Text=g[1],Font=new Font(Font.FontFamily,17,FontStyle.Bold),AutoSize=true,Margin=new Padding(3,3,3,14)});
        var lines=Enumerable.Range(0,3).Select(i=>new Label{Text=(i+1)+"\u3000"+g[i+2],AutoSize=true,MaximumSize=new Size(590,0),Margin=new Padding(3,7,0,7)}).ToArray();
        if(id>=3){
            var photo=new PictureBox{Size=new Size(600,id==4?322:208)};
            // Crops a 600-pixel-wide strip starting at x 170, at y 179 for id 4 and y 235
            // otherwise. It disposes the picture it replaces and rewrites step 2, which only id 3's
            // split view changes; id 3, for example, starts with a 600×208 crop of the
            // single-screen image.
            Action<bool> load=split=>{using(var full=new Bitmap(Path.Combine(Home,id==4?"CabGuide.png":split?"PanelSplit.png":"PanelGuide.png")))
                {if(photo.Image!=null)photo.Image.Dispose();photo.Image=full.Clone(new Rectangle(170,id==4?179:235,600,photo.Height),full.PixelFormat);}
                lines[1].Text="2\u3000"+(split&&id==3?"「画面を追加」で、映したい計器をひとつずつ囲みます。":g[3]);};
            if(id==3){
                var cuts=new FlowLayoutPanel{Size=new Size(605,43)};cuts.Controls.Add(Btn("1画面",()=>load(false),290));cuts.Controls.Add(Btn("複数画面",()=>load(true),290));flow.Controls.Add(cuts);
            }
            // Id 5 starts in the split view; the last image is disposed when the form closes.
            load(id==5);flow.Controls.Add(photo);FormClosed+=(_,__)=>photo.Image.Dispose();
        }
        flow.Controls.AddRange(lines);
        var ok=Btn("はじめる",Close,150,true);ok.Margin=new Padding(445,14,0,6);flow.Controls.Add(ok);
        // Enter and Escape both close through the same button. Height is the preset for the id,
        // capped at the working area minus 65: a 500-pixel-high screen gives 435 for id 4 instead
        // of 610.
        CancelButton=AcceptButton=ok;ClientSize=new Size(680,Math.Min(Screen.FromPoint(Cursor.Position).WorkingArea.Height-65,id==4?610:id>=3?540:285));
    }
}
