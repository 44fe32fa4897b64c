/*
 * Stores a vehicle's panel frames as comma rows in a sidecar file and publishes them by exporting
 * a new panel text, pointing the vehicle's panel setting at it and saving the layout. Each
 * overwrite through Write keeps the old content in a .previous file. Publish records in a .undo
 * marker which of the two files had an earlier version, and Undo restores or deletes each one,
 * once.
 */
using System;using System.Drawing;using System.IO;using System.Collections.Generic;using System.Linq;

class FrameSpec {
    public Rectangle Box;
    public Rectangle Window;
    public string ScreenName="";
    public string Row(){return String.Join(",",new object[]{Box.X,Box.Y,Box.Width,Box.Height,Window.X,Window.Y,Window.Width,Window.Height,ScreenName});}
    public static FrameSpec Parse(string row){
        var a=row.Split(',');
        var n=a.Take(8).Select(int.Parse).ToArray();
        // For example "0,0,640,360,0,0,0,0," gives a 640×360 box, an empty window and an empty
        // screen name; a box without width or height is rejected.
        if(n[2]<1||n[3]<1||n[6]<0||n[7]<0)throw new InvalidDataException("保存した範囲を読み込めません。");
        return new FrameSpec{Box=new Rectangle(n[0],n[1],n[2],n[3]),Window=new Rectangle(n[4],n[5],n[6],n[7]),ScreenName=a[8]};
    }
    public static string FileName(string car){
        return car+".navi-layout";
    }
    public static List<FrameSpec> Read(string car){
        string layout=FileName(car);
        // An existing layout file wins; otherwise the vehicle's own panel file yields one rounded
        // frame, and without either the list is empty.
        if(File.Exists(layout))return File.ReadAllLines(layout).Select(Parse).ToList();
        string panel=VehiclePanelDefinition.ReadDedicatedPanel(car);
        return File.Exists(panel)?new List<FrameSpec>{new FrameSpec{Box=Rectangle.Round(PanelDocument.ReadArea(panel))}}:new List<FrameSpec>();
    }
    public static void Write(string file,string text){
        string next=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Writes UTF-8 without a byte order mark to a temporary file first; an existing target is
        // swapped through File.Replace, leaving its old content in file.previous for Undo.
        try{File.WriteAllText(next,text,new System.Text.UTF8Encoding(false));if(File.Exists(file))File.Replace(next,file,file+".previous");else File.Move(next,file);}
        finally{if(File.Exists(next))File.Delete(next);}
    }
    public static void Save(string car,List<FrameSpec> list){Write(FileName(car),string.Join("\r\n",list.Select(x=>x.Row())));}
    public static void Publish(string car,string source,List<FrameSpec> list){
        string definition=VehiclePanelDefinition.SettingsPath(car),layout=FileName(car);
        string panel=Path.Combine(Path.GetDirectoryName(source),"Navi-"+Guid.NewGuid().ToString("N")+".txt");
        byte[] previous=File.Exists(definition)?File.ReadAllBytes(definition):null;
        PanelText.Export(source,panel,list[0].Box);
        try{
            using(new PanelDocument(panel)){}
            var carFolder=new Uri(Path.GetDirectoryName(car)+Path.DirectorySeparatorChar);
            // Stores a path relative to the vehicle's folder: car C:\T\car.txt and panel
            // C:\T\p\Navi-x.txt give p\Navi-x.txt.
            Write(definition,Uri.UnescapeDataString(carFolder.MakeRelativeUri(new Uri(panel)).ToString()).Replace('/','\\'));
            try{Save(car,list);}
            catch{
                if(previous==null)File.Delete(definition);else File.WriteAllBytes(definition,previous);
                throw;
            }
            // The first digit tells whether a setting existed before and the second whether saving
            // left a layout backup; a new setting on an existing layout writes 01.
            File.WriteAllText(layout+".undo",(previous==null?"0":"1")+(File.Exists(layout+".previous")?"1":"0"));
        }catch{
            // The new panel file is kept only while the setting still points at it.
            if(!File.Exists(definition)||!String.Equals(VehiclePanelDefinition.ReadDedicatedPanel(car),panel,StringComparison.OrdinalIgnoreCase))File.Delete(panel);
            throw;
        }
    }
    public static void Undo(string car){
        string layout=FileName(car),definition=VehiclePanelDefinition.SettingsPath(car),mark=layout+".undo";
        if(!File.Exists(mark))throw new IOException("戻せる設定がありません。");
        string state=File.ReadAllText(mark);
        if(state[0]=='1'&&!File.Exists(definition+".previous")||state[1]=='1'&&!File.Exists(layout+".previous"))throw new IOException("バックアップが見つかりません。");
        if(state[0]=='1')File.Copy(definition+".previous",definition,true);else File.Delete(definition);
        if(state[1]=='1')File.Copy(layout+".previous",layout,true);else File.Delete(layout);
        File.Delete(mark);
    }
}
