/*
 * Loads scenario and vehicle text files, validates what they reference, and rewrites a scenario's
 * vehicle entry. Scan walks a folder tree and calls Read on each text file, then keeps files that
 * pass Valid. Read keeps the raw bytes and detected encoding, and Get and Choices parse keys from
 * the decoded text. Assign re-reads both files and compares them with those bytes before it
 * writes, so a Data object that has gone stale is rejected. Major is set per object before Valid
 * runs and changes which plug-in key and machine value are accepted.
 */
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
class Data{public string PathName,Text,Root,Kind,Version;public Encoding Codec;public byte[] Original;public bool Bom;
 public bool Usable=true; public string State="";
 /// <summary>
 /// Returns a value only when exactly one line sets the key; a missing or duplicated key gives "".
 /// Text after # or ; is dropped, so "Vehicle = a.txt ; old" yields "a.txt".
 /// </summary>
 public DateTime Updated,Added;public int Major=6; public string Get(string key){var m=Regex.Matches(Text,"(?im)^[ \\t]*"+key+"[ \\t]*=[ \\t]*([^#;\\r\\n]*)");return m.Count==1?m[0].Groups[1].Value.Trim():"";}
 /// <summary>
 /// Assumes PathName starts with Root; scenarios get their Title prepended.
 /// </summary>
 public string Label{get{var r=Root.TrimEnd('\\');return (Kind=="scenario"?Get("Title")+"   ":"")+PathName.Substring(r.Length+1);}}
 public string CarTitle{get;set;}
 public string CarGroup{get;set;}
 /// <summary>
 /// Groups by the folder after vehicle/ or vehicles/ in the Panel path, so "kiha40" becomes
 /// "キハ40系", and "common" or no match falls into the catch-all group.
 /// </summary>
 public string Series{get{var m=Regex.Match(Get("Panel"),"(?i)(?:^|[\\\\/])vehicles?[\\\\/]([^\\\\/]+)[\\\\/]");
  if(!m.Success||m.Groups[1].Value.Equals("common",StringComparison.OrdinalIgnoreCase))return "その他の編成";
  var n=m.Groups[1].Value;return Regex.IsMatch(n,"(?i)^(kiha|e)?\\d+$")?Regex.Replace(n,"(?i)^kiha","キハ")+"系":n;}}
 /// <summary>
 /// The first folder of the relative path; a file directly under Root falls back to the catch-all
 /// label.
 /// </summary>
 public string Pack{get{var p=Label.Split('\\');return p.Length>=2?p[0]:"その他の車両";}}
 public string Family{get;set;} public bool ExpandCars{get;set;}
 /// <summary>
 /// Splits a multi-choice value on | and drops the *weight suffix, so "a.txt*2 | b.txt" gives
 /// ["a.txt","b.txt"].
 /// </summary>
 public string[] Choices(string key){return Get(key).Split('|').Select(s=>s.Split('*')[0].Trim()).ToArray();}
 public bool Multiple{get{return Get("Vehicle").Contains("|");}}
 public string[] Vehicles(){return Choices("Vehicle").Select(s=>Safe.Resolve(Root,PathName,s)).ToArray();}
 /// <summary>
 /// A file named vehicle is shown by its folder name instead.
 /// </summary>
 public string CandidateNames{get{return string.Join("、",Choices("Vehicle").Select(s=>string.Equals(Path.GetFileNameWithoutExtension(s),"vehicle",StringComparison.OrdinalIgnoreCase)?Path.GetFileName(Path.GetDirectoryName(s)):Path.GetFileNameWithoutExtension(s)).ToArray());}}
 public string CarNote{get;set;}
 /// <summary>
 /// Any failure while resolving the route's vehicles counts as not assigned.
 /// </summary>
 public bool IsAssigned(Data route){if(route==null)return false;try{return route.Vehicles().Contains(PathName,StringComparer.OrdinalIgnoreCase);}catch{return false;}}
 public string RouteDate{get;set;}
 /// <summary>
 /// Order 1 is oldest update first, 2 and 3 are newest and oldest added, and 4 and 5 sort by name;
 /// any other value sorts newest update first. Ties always fall back to name, then path.
 /// </summary>
 public static List<Data> SortRoutes(IEnumerable<Data> source,int order){
   var culture=StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("ja-JP"),true);
   IOrderedEnumerable<Data> sort;
   switch(order){
    case 1: sort=source.OrderBy(d=>d.Updated);break;
    case 2: sort=source.OrderByDescending(d=>d.Added);break;
    case 3: sort=source.OrderBy(d=>d.Added);break;
    case 4: sort=source.OrderBy(d=>d.Name,culture);break;
    case 5: sort=source.OrderByDescending(d=>d.Name,culture);break;
    default: sort=source.OrderByDescending(d=>d.Updated);break;
   }
   var list=sort.ThenBy(d=>d.Name,culture).ThenBy(d=>d.PathName,StringComparer.OrdinalIgnoreCase).ToList();
   // Orders 2 and 3 show the creation date, and all others show the modification date.
   foreach(var data in list)data.RouteDate=order==2||order==3?"導入日（目安） "+data.Added.ToString("yyyy/MM/dd"):"更新日 "+data.Updated.ToString("yyyy/MM/dd");
   return list;
 }
 /// <summary>
 /// When VehicleTitle is empty and several vehicles are listed, the candidate names stand in for
 /// it.
 /// </summary>
 public object Thumbnail{get;set;} public string RouteHeading{get{var route=Get("RouteTitle");var vehicle=Get("VehicleTitle");if(vehicle==""&&Multiple)vehicle=CandidateNames;return route!=""?vehicle!=""?route+"　／　"+vehicle:route:vehicle;}}
 public string StatusText{ get{
  if(State=="未指定")return "車両を指定してください";
  if(State=="車両が足りません")return "必要な車両データがありません";
  if(State=="参照先を確認済み")return "車両データあり";
  return "データを確認してください";}}
 public string StatusColor{ get{
  if(State=="未指定")return "#666666"; if(State=="車両が足りません")return "#C5221F";
  if(State=="要確認"||State=="未指定")return "#666666"; return "#1E8E3E";}}
 /// <summary>
 /// A vehicle file named "vehicle_night.txt" in folder "E233" becomes "E233 ・ night", and plain
 /// "vehicle.txt" becomes "E233".
 /// </summary>
 public string Name{get{var title=Kind=="scenario"?Get("Title"):"";if(title!="")return title;var name=Path.GetFileNameWithoutExtension(PathName);return Kind=="vehicle"&&name.StartsWith("vehicle",StringComparison.OrdinalIgnoreCase)?new DirectoryInfo(Path.GetDirectoryName(PathName)).Name+(name.Length==7?"":" ・ "+name.Substring(7).TrimStart('_','-')):name;}}
 public override string ToString(){return Name+(State==""?"":"　・"+State);}
 /// <summary>
 /// Only the first 128 bytes are sniffed for a BOM and the header line, so a longer header line
 /// will not match.
 /// </summary>
 public static Data Read(string root,string path){using(var f=File.OpenRead(path)){var h=new byte[128];int n=f.Read(h,0,128);bool bom=n>=3&&h[0]==0xEF&&h[1]==0xBB&&h[2]==0xBF;var first=Encoding.ASCII.GetString(h,bom?3:0,n-(bom?3:0)).Split('\n')[0].Trim();var m=Regex.Match(first,"(?i)^bvets\\s+(scenario|vehicle|map)\\s+(\\d+\\.\\d+)(?::(.+))?$");if(!m.Success)return null;
  // Map files return without text. Larger files (over 4 MiB) are rejected. The strict decoders
  // throw on bytes they cannot decode instead of replacing them.
  var d=new Data{Root=root,PathName=path,Kind=m.Groups[1].Value.ToLowerInvariant(),Version=m.Groups[2].Value}; if(d.Kind=="map")return d;if(f.Length>4194304)return null;d.Original=File.ReadAllBytes(path);d.Bom=bom;d.Codec=!bom&&Regex.IsMatch(first,"(?i)shift|sjis|932")?Encoding.GetEncoding(932,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback):new UTF8Encoding(false,true);d.Text=d.Codec.GetString(d.Original,bom?3:0,d.Original.Length-(bom?3:0));return d;}}
 /// <summary>
 /// Accepts version 2.00, or 0.x and 1.x when Major is 5.
 /// </summary>
 public bool Valid(){if(Version!="2.00"&&!(Major==5&&Regex.IsMatch(Version,"^[01]\\.\\d+$")))return false;
 // Every Route entry must resolve to a map file, and more than one Vehicle line makes the scenario
 // invalid.
 if(Kind=="scenario"){foreach(var r in Choices("Route")){string p=Safe.Resolve(Root,PathName,r);var d=p==null?null:Read(Root,p); if(d==null||d.Kind!="map"||!(d.Version.StartsWith("2.")||Major==5))return false;}return Regex.Matches(Text,"(?im)^[ \\t]*vehicle[ \\t]*=").Count<=1;}
 // These characters are comment, weight and separator markers in Get and Choices, so a path
 // containing them could not be written back as a Vehicle value.
 if(Kind!="vehicle"||PathName.Substring(Root.Length).IndexOfAny(new[]{'#',';','*','|'})>=0)return false;
 // Having only the plug-in key for another Major counts as invalid.
 string ats=Major==6?"Ats64":Version=="2.00"?"Ats32":"Ats";if(Get(ats)==""&&(Get("Ats32")+Get("Ats64")+Get("Ats"))!="")return false;
 // Each referenced file must resolve and be non-empty; MotorNoise and the plug-in key may be
 // absent.
 foreach(string key in new[]{"Panel","Parameters","PerformanceCurve","Sound","MotorNoise",ats}){string v=Get(key);if(v=="" && (key=="MotorNoise" || key==ats))continue;string p=Safe.Resolve(Root,PathName,v);if(p==null||new FileInfo(p).Length==0)return false;
   if(key=="Panel"||key=="Parameters"){using(var f=File.OpenRead(p)){var h=new byte[120];int n=f.Read(h,0,h.Length);string s=Encoding.UTF8.GetString(h,0,n).TrimStart('\uFEFF',' ','\n','\r');if(!Regex.IsMatch(s,key=="Panel"?"(?i)^(BveTs (Instrument )?Panel|Version\\s+\\d|\\[This\\])":"(?i)^BveTs Vehicle Parameters"))return false;}}
   // Checks the executable header signatures and requires the machine field that matches Major.
   if(key==ats){using(var r=new BinaryReader(File.OpenRead(p))){if(r.ReadUInt16()!=0x5A4D)return false;r.BaseStream.Position=60;r.BaseStream.Position=r.ReadUInt32();if(r.ReadUInt32()!=0x4550||r.ReadUInt16()!=(Major==6?0x8664:0x14C))return false;}}}return true;}
 public string Relative(Data v){if(Kind!="scenario"||v.Kind!="vehicle"||Root!=v.Root)throw new InvalidDataException();
  // The relative path must resolve back to the same vehicle and survive an encode/decode round
  // trip in this file's codec.
  string p=Uri.UnescapeDataString(new Uri(PathName).MakeRelativeUri(new Uri(v.PathName)).ToString()).Replace('/','\\');if(!string.Equals(Safe.Resolve(Root,PathName,p),v.PathName,StringComparison.OrdinalIgnoreCase)||Codec.GetString(Codec.GetBytes(p))!=p)throw new InvalidDataException("このパスは保存できません。");return p;}
 /// <summary>
 /// Replaces only the value and keeps the surrounding spacing and comment, so "Vehicle = old.txt ;
 /// c" becomes "Vehicle = new.txt ; c". A missing key is appended as a new line.
 /// </summary>
 static string SetField(string text,string key,string value){var re=new Regex("(?im)^([ \\t]*"+key+"[ \\t]*=[ \\t]*)[^#;\\r\\n]*?([ \\t]*)(?=[#;\\r\\n]|$)");if(re.Matches(text).Count>1)throw new InvalidDataException("同じ項目が複数あります。シナリオの内容を確認してください。");return re.IsMatch(text)?re.Replace(text,m=>m.Groups[1].Value+value+m.Groups[2].Value):text+(text.EndsWith("\n")?"":Environment.NewLine)+key+" = "+value+Environment.NewLine;}
 /// <summary>
 /// Both files are re-read and compared byte for byte with the loaded snapshot before anything is
 /// written.
 /// </summary>
 public string Assign(Data v,bool append=false,bool copy=false,string vehicleTitle=null){Safe.Plain(PathName);Safe.Plain(v.PathName);Data a=Read(Root,PathName),b=Read(Root,v.PathName);if(a!=null)a.Major=Major;if(b!=null)b.Major=Major;if(a==null||b==null||!Original.SequenceEqual(a.Original)||!v.Original.SequenceEqual(b.Original)||!a.Valid()||!b.Valid())throw new IOException("データが変わりました。もう一度タブをひらいてください。");
  // Appending keeps the existing choices and adds " | " plus the new path, but only if every
  // current vehicle resolves.
  string p=Relative(v);if(append){if(v.IsAssigned(this)||Vehicles().Any(x=>x==null))throw new InvalidDataException("今の車両を確認できません。登録済みの車両と不足データを確認してください。");p=Get("Vehicle")+" | "+p;}var t=SetField(Text,"Vehicle",p);
  string title=(vehicleTitle??v.Name).Trim(); if(title==""||title.IndexOfAny(new[]{'#',';','\r','\n'})>=0)throw new InvalidDataException("車両名を入力してください。#、;、改行は使えません。");t=SetField(t,"VehicleTitle",title);
  if(copy)t=SetField(t,"Title",Name+"（"+title+"）");
  // Rejects text that the original encoding cannot store.
  if(Codec.GetString(Codec.GetBytes(t))!=t)throw new InvalidDataException("この車両名を保存できません。別の車両を選んでください。");
  // The temp file is created in the same folder so that the final move or replace happens within
  // one volume.
  if(!copy&&t==Text)throw new InvalidOperationException("すでに割り当て済みです。");if(!Codec.GetBytes(Text).SequenceEqual(Original.Skip(Bom?3:0)))throw new InvalidDataException("文字コードを保持できません。");string temp=Path.Combine(Path.GetDirectoryName(PathName),Guid.NewGuid().ToString("N")+".tmp");
  // Strips a trailing _NN and picks the first free number, so "run_03.txt" may produce
  // "run_01.txt".
  if(copy){string stem=Path.GetFileNameWithoutExtension(PathName);string basePath=Path.Combine(Path.GetDirectoryName(PathName),stem);basePath=Regex.Replace(basePath,"_[0-9]{2,}$","");int i=1;string output;do output=basePath+"_"+(i++).ToString("D2")+".txt";while(File.Exists(output)||Directory.Exists(output));using(var w=new StreamWriter(new FileStream(temp,FileMode.CreateNew),Bom?new UTF8Encoding(true):Codec))w.Write(t);try{File.Move(temp,output);}finally{if(File.Exists(temp))File.Delete(temp);}return output;}
  using(var x=new FileStream(temp,FileMode.CreateNew)){try{using(var w=new StreamWriter(x,Bom?new UTF8Encoding(true):Codec))w.Write(t);}catch{x.Dispose();File.Delete(temp);throw;}}
  // Compares the file once more just before swapping, then the finally block removes any leftover
  // temp file.
  try{if(!Original.SequenceEqual(File.ReadAllBytes(PathName)))throw new IOException("シナリオが変更されました。もう一度タブを開いてください。");File.Replace(temp,PathName,null);}finally{if(File.Exists(temp))File.Delete(temp);}return PathName;}
 /// <summary>
 /// Walks folders with an explicit stack and skips reparse points. An invalid scenario at version
 /// 2.00 is still listed as unusable, while other failures and unreadable entries only raise the
 /// fail count.
 /// </summary>
 public static List<Data> Scan(string root,Action<string> log,int major=6){Safe.Plain(root);var list=new List<Data>();var stack=new Stack<string>();stack.Push(root);int fail=0;while(stack.Count>0){var d=stack.Pop();try{foreach(var entry in Directory.EnumerateFileSystemEntries(d)){try{var attr=File.GetAttributes(entry);if((attr&FileAttributes.ReparsePoint)!=0)continue;if((attr&FileAttributes.Directory)!=0){stack.Push(entry);continue;}if(!entry.EndsWith(".txt",StringComparison.OrdinalIgnoreCase))continue;var v=Read(root,entry);if(v==null || v.Kind=="map")continue; if(v.Kind=="scenario"){var info=new FileInfo(entry);v.Updated=info.LastWriteTime;v.Added=info.CreationTime;}v.Major=major;if(v.Valid())list.Add(v);else if(v.Kind=="scenario" && v.Version=="2.00"){v.Usable=false;v.State="要確認";list.Add(v);}else fail++;}catch(Exception){fail++;}}}catch(IOException){fail++;}catch(UnauthorizedAccessException){fail++;}}
  log("BVE "+major+" 調べた場所 "+root+" ｜ シナリオ "+list.Count(d=>d.Kind=="scenario")+" ／ 車両 "+list.Count(d=>d.Kind=="vehicle")+" ／ 旧形式・参照不足・読取不可 "+fail);return list.OrderBy(d=>d.Label).ToList();}
}
