/*
 * Lets the user move and size either one driver's-view frame or a list of panel frames drawn over
 * a vehicle's cab image. Loading a vehicle fills the shared state: Car, source, panels, sight and
 * the canvas document and area. RefreshSlots then calls ActivateFrame, which calls ApplySize,
 * which ends in canvas.SetBox or UpdateNote. The loading flag keeps the combo-box handlers quiet
 * while code changes selections. The dirty flag is set by any edit, cleared by load or save, and
 * checked before the form closes, another vehicle is chosen or PanelView is launched.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

class Maker:Form{
	/// <summary>
	/// Car stays null until a vehicle loads, and Save and Restore test it for that. sight is
	/// rebuilt from the image's viewport on every load, and panels comes from the saved frame file.
	/// </summary>
	public string Car;string source;bool cab,loading,dirty;List<FrameSpec> panels;FrameSpec sight;
	CanvasBox canvas=new CanvasBox{Dock=DockStyle.Fill};ComboBox slot=Choice(105),ratio=Choice(110),screen=Choice(165);
	NumericUpDown wide=Num(),high=Num();Label name=new Label{AutoSize=true,Margin=new Padding(12,11,0,0)},note=new Label{Height=30,Dock=DockStyle.Bottom,TextAlign=ContentAlignment.MiddleLeft};
	static NumericUpDown Num(){return new NumericUpDown{Minimum=1,Maximum=65535,Width=76,Margin=new Padding(3,7,3,0)};}
	static ComboBox Choice(int width){return new ComboBox{Width=width,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(3,7,3,0)};}
	static FlowLayoutPanel Row(){return new FlowLayoutPanel{Height=48,Dock=DockStyle.Top,WrapContents=false};}

	/// <summary>
	/// When cab is true the form edits only sight; otherwise it edits panels. index is the panel
	/// selected after the load and is clamped in LoadCar.
	/// </summary>
	public Maker(bool cab,string car,int index=0){this.cab=cab;GuideBox.SetIcon(this,cab?4:3);Text=cab?"CabSight Maker":"PanelMaker";Font=new Font("Yu Gothic UI",10);BackColor=Color.White;Padding=new Padding(18);StartPosition=FormStartPosition.CenterParent;Size=new Size(1150,780);MinimumSize=new Size(930,570);
		FlowLayoutPanel actions=Row(),edit,bar;actions.Height=66;
		PictureBox logo=new PictureBox{Width=155,Height=58,SizeMode=PictureBoxSizeMode.Zoom};
		// The colour matrix starts as identity, so zeroing the red, green and blue scale factors
		// while leaving alpha at 1 draws the logo as a black silhouette with its transparency
		// intact.
		using(Bitmap source=new Bitmap(Path.Combine(GuideBox.Home,cab?"CabSightMaker.Logo.png":"PanelMaker.Logo.png")))
		using(ImageAttributes alpha=new ImageAttributes()){Bitmap bitmap=new Bitmap(612,262);using(Graphics g=Graphics.FromImage(bitmap)){alpha.SetColorMatrix(new ColorMatrix{Matrix00=0,Matrix11=0,Matrix22=0});g.DrawImage(source,new Rectangle(0,0,612,262),0,0,source.Width,source.Height,GraphicsUnit.Pixel,alpha);}logo.Image=bitmap;}
		actions.Controls.AddRange(new Control[]{logo,GuideBox.Btn("車両を選ぶ",Choose,120),GuideBox.Btn("使い方",()=>GuideBox.Open(Handle,cab?4:3,true),90),name});
		edit=Row();bar=Row();bar.Dock=DockStyle.Bottom;
		// Delete refuses to remove the last panel. Screen item 0 means automatic, and item k
		// stands for Screen.AllScreens[k-1].
		if(!cab){edit.Controls.AddRange(new Control[]{slot,GuideBox.Btn("＋ 画面を追加",()=>{if(panels==null)return;panels.Add(NewFrame());RefreshSlots(panels.Count-1);dirty=true;},122),GuideBox.Btn("削除",()=>{if(panels==null||panels.Count<=1)return;panels.RemoveAt(slot.SelectedIndex);RefreshSlots(0);dirty=true;},64),screen});screen.Items.Add("表示先を自動で選ぶ");foreach(Screen m in Screen.AllScreens)screen.Items.Add("画面 "+(screen.Items.Count)+"　"+m.Bounds.Width+" × "+m.Bounds.Height);
		screen.SelectedIndexChanged+=(s,e)=>{if(loading||canvas.Active==null)return;canvas.Active.ScreenName=screen.SelectedIndex<=0?"":Screen.AllScreens[screen.SelectedIndex-1].DeviceName;canvas.Active.Window=Rectangle.Empty;dirty=true;};slot.SelectedIndexChanged+=(s,e)=>{if(!loading&&slot.SelectedIndex>=0)ActivateFrame();};}
		CheckBox guides=new CheckBox{Text="ほかの範囲を点線で表示",Checked=true,Width=220,Height=34};guides.CheckedChanged+=(s,e)=>{canvas.Guides=guides.Checked;canvas.Invalidate();};edit.Controls.Add(guides);
		// Indices 0–3 take effect at once. Index 4 (ratio from the spinners) and 5 (exact pixels)
		// clear the canvas ratio and wait for the Apply button.
		ratio.Items.AddRange(new object[]{"自由","16 : 9","21 : 9","4 : 3","比率を指定","ピクセル"});ratio.SelectedIndexChanged+=(s,e)=>{if(!loading){if(ratio.SelectedIndex<4)ApplySize();else{canvas.Ratio=0;note.Text=ratio.SelectedIndex==4?"横と縦の比率を入力して「適用」を押します。":"幅と高さをピクセルで入力して「適用」を押します。";}}};
		bar.Controls.AddRange(new Control[]{ratio,wide,new Label{Text="×",AutoSize=true,Margin=new Padding(1,10,1,0)},high,GuideBox.Btn("適用",ApplySize,66),GuideBox.Btn("元に戻す",Restore,98),GuideBox.Btn("保存する",Save,120,true)});
		if(!cab) bar.Controls.Add(GuideBox.Btn("PanelViewを開く",()=>{if(dirty)MessageBox.Show("変更を保存すると、PanelViewに反映されます。");else Process.Start(Path.Combine(GuideBox.Home,"PanelView.exe"));},150));
		Controls.Add(canvas);Controls.Add(note);Controls.Add(bar);Controls.Add(edit);Controls.Add(actions);canvas.Changed=()=>{dirty=true;UpdateNote();};
		// The vehicle is loaded after Shown, so a failure shows its message over the visible form
		// and leaves the form usable.
		Shown+=(s,e)=>{GuideBox.Open(Handle,cab?4:3,false);if(!string.IsNullOrEmpty(car))try{LoadCar(car,index);}catch(Exception x){MessageBox.Show(this,x.Message+"\n別の車両を選んでください。");}};
		FormClosing+=(o,e)=>{if(dirty&&!Confirm())e.Cancel=true;};FormClosed+=(s,e)=>{if(canvas.Doc!=null)canvas.Doc.Dispose();logo.Image.Dispose();};}
	bool Confirm(){return MessageBox.Show(this,"保存していない変更があります。変更を破棄して進みますか？",Text,MessageBoxButtons.YesNo)==DialogResult.Yes;}
	void Choose(){if(dirty&&!Confirm())return;using(OpenFileDialog dialog=new OpenFileDialog{Title="車両ファイルを選ぶ",Filter="車両ファイル|*.txt",InitialDirectory=Check.Root})if(dialog.ShowDialog(this)==DialogResult.OK)LoadCar(dialog.FileName,0);}
	FrameSpec NewFrame(){return new FrameSpec{Box=PanelPreferences.Fit(canvas.Area,21.0/9,true)};}
	/// <summary>
	/// Every read happens before the old document is disposed, so a missing image or a bad file
	/// throws and leaves the previous vehicle in place. The area is the union of the image area and
	/// all panel boxes, so saved frames lying outside the image can still be reached. In cab mode
	/// with no panels the clamp gives -1, which leaves no slot selected.
	/// </summary>
	internal void LoadCar(string path,int index){string image=VehiclePanelDefinition.Load(path,false).OriginalPanel;if(!File.Exists(image))throw new IOException("運転台の画像を指定したパネルが見つかりません。");var loadedPanels=FrameSpec.Read(path);PanelDocument loaded=new PanelDocument(image);if(canvas.Doc!=null)canvas.Doc.Dispose();canvas.Doc=loaded;Car=path;source=image;panels=loadedPanels;sight=new FrameSpec{Box=Rectangle.Round(loaded.Viewport)};canvas.Area=loaded.EditorArea();foreach(FrameSpec item in panels)canvas.Area=RectangleF.Union(canvas.Area,item.Box);if(!cab&&panels.Count==0)panels.Add(NewFrame());name.Text=new DirectoryInfo(Path.GetDirectoryName(path)).Name+"　"+Path.GetFileName(path);RefreshSlots(Math.Min(index,panels.Count-1));dirty=false;}
	/// <summary>
	/// Refilling the items under loading stops the slot handler from firing, and ActivateFrame then
	/// runs exactly once.
	/// </summary>
	void RefreshSlots(int i){loading=true;slot.Items.Clear();for(int n=0;n<panels.Count;n++)slot.Items.Add("画面 "+(n+1));slot.SelectedIndex=Math.Max(-1,i);loading=false;ActivateFrame();}
	/// <summary>
	/// A ScreenName that matches no screen gives FindIndex -1, so the list shows item 0
	/// (automatic). Cab mode starts at 16:9 until a .navi-cab marker exists, and after that starts
	/// free. ApplySize runs after loading is cleared.
	/// </summary>
	void ActivateFrame(){loading=true;canvas.Active=cab?sight:panels[slot.SelectedIndex];canvas.Others=panels.Concat(new[]{sight}).Where(x=>x!=canvas.Active).Select(x=>x.Box);if(!cab)screen.SelectedIndex=1+Array.FindIndex(Screen.AllScreens,x=>x.DeviceName==canvas.Active.ScreenName);ratio.SelectedIndex=cab&&!File.Exists(source+".navi-cab")?1:0;loading=false;ApplySize();canvas.Invalidate();UpdateNote();}
	/// <summary>
	/// The spinners follow the box only for the preset modes, so values the user types for modes 4
	/// and 5 are kept.
	/// </summary>
	void UpdateNote(){Rectangle r=canvas.Active.Box;note.Text="  "+r.Width+" × "+r.Height+" px　　枠をドラッグして移動　／　白い点で調整　／　矢印で微調整";if(ratio.SelectedIndex<4){wide.Value=Math.Min(65535,r.Width);high.Value=Math.Min(65535,r.Height);}}
	/// <summary>
	/// Width is capped at what fits the area height, and the box is re-centred. For example, 16:9
	/// with a 1200×500 box and a 600-high area gives w=min(1200,1066)=1066 and h=round(599.6)=600,
	/// with X moved by 67 and Y by -50. Mode 5 throws if either spinner exceeds the area.
	/// </summary>
	void ApplySize(){if(canvas.Active==null)return;int mode=ratio.SelectedIndex;double aspect=mode==4?(double)wide.Value/(double)high.Value:mode==3?4.0/3:mode==2?21.0/9:mode==1?16.0/9:0;canvas.Ratio=aspect;Rectangle r=canvas.Active.Box;if(mode==5){if(wide.Value>(decimal)canvas.Area.Width||high.Value>(decimal)canvas.Area.Height)throw new IOException("画像より小さいサイズを選んでください。");r.Size=new Size((int)wide.Value,(int)high.Value);}if(aspect>0){int w=Math.Min(r.Width,(int)(canvas.Area.Height*aspect)),h=Math.Max(1,(int)Math.Round(w/aspect));r.X+=(r.Width-w)/2;r.Y+=(r.Height-h)/2;r.Size=new Size(w,h);}if(mode!=0)canvas.SetBox(r);else UpdateNote();}
	/// <summary>
	/// Cab saves record the backup file name returned by SaveBveViewport in the .navi-cab marker
	/// that Restore reads. The panel path checks for the frame file before publishing so that
	/// Connection.Prompt appears only on the first save.
	/// </summary>
	void Save(){if(Car==null){Choose();return;}if(cab){if(MessageBox.Show(this,"同じ運転台を使う車両にも反映されます。元の設定を残して保存しますか？",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;string copy=PanelText.SaveBveViewport(source,sight.Box);FrameSpec.Write(source+".navi-cab",Path.GetFileName(copy));}else{bool first=!File.Exists(FrameSpec.FileName(Car));FrameSpec.Publish(Car,source,panels);if(first)Connection.Prompt(this,0,true);}dirty=false;note.Text=cab?"保存しました。BVEでシナリオを開き直してください。":"保存しました。PanelViewで表示できます。";}
	/// <summary>
	/// The marker must hold a bare file name shaped as the source name plus ".bve-panel-…" and
	/// ending ".bak" before it is swapped back over the source. The marker is then deleted, so a
	/// cab restore can happen only once per save.
	/// </summary>
	void Restore(){if(Car==null)return;if(MessageBox.Show(this,"前回の保存前の状態に戻しますか？",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;if(cab){string f=source+".navi-cab";if(!File.Exists(f))throw new IOException("戻せる設定がありません。");string b=File.ReadAllText(f);if(!b.StartsWith(Path.GetFileName(source)+".bve-panel-")||!b.EndsWith(".bak")||Path.GetFileName(b)!=b)throw new IOException("バックアップを確認できません。");File.Replace(Path.Combine(Path.GetDirectoryName(source),b),source,null);File.Delete(f);}else FrameSpec.Undo(Car);LoadCar(Car,0);note.Text="元に戻しました。";}
}
