/*
 * Decides whether an update check is due and, if so, downloads a release list and picks a newer
 * version. Due keeps a daily tick stamp on disk. Fetch checks the response's status, type and size
 * and passes the text to Select. Select maps versions to System.Version, with the rc number as
 * Revision and int.MaxValue standing for stable, so a stable release sorts after every rc of the
 * same x.y.z. The result is a version string, "" when there is none, or null when Fetch rejects
 * the response.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Releases {
	public const string Current="1.0.0-rc.2";
	public const string Page="https://navi-updates.example/bve-navi/";
	const int Limit=16384;
	/// <summary>
	/// rc null accepts either form, true requires an -rc suffix, and false forbids it.
	/// </summary>
	static Version Parse(string s,bool? rc){
		Match m=Regex.Match(s??"","\\A(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)(?:-rc\\.(0|[1-9][0-9]*))?\\z");
		if(!m.Success||(rc!=null&&rc.Value!=m.Groups[4].Success))throw new FormatException();
		int revision=m.Groups[4].Success?int.Parse(m.Groups[4].Value):int.MaxValue;
		// An rc number of int.MaxValue would compare equal to the stable release, so it is
		// rejected.
		if(m.Groups[4].Success&&revision==int.MaxValue)throw new FormatException();
		return new Version(int.Parse(m.Groups[1].Value),int.Parse(m.Groups[2].Value),int.Parse(m.Groups[3].Value),revision);
	}
	/// <summary>
	/// A stable current version looks only at "stable". For example, current 1.0.0-rc.2 becomes
	/// (1,0,0,2), and stable 1.0.0 becomes (1,0,0,MaxValue), which is greater and is returned.
	/// </summary>
	public static string Select(string json,string current){
		JavaScriptSerializer serializer=new JavaScriptSerializer{RecursionLimit=6,MaxJsonLength=Limit};
		var root=serializer.DeserializeObject(json) as System.Collections.Generic.Dictionary<string,object>;
		if(root==null||!object.Equals(root["schemaVersion"],1)||!root.ContainsKey("rc")||!root.ContainsKey("stable"))throw new FormatException();
		Version cur=Parse(current,null);
		foreach(string key in cur.Revision==int.MaxValue?new[]{"stable"}:new[]{"stable","rc"}){
			if(root[key]==null)continue;
			var item=(System.Collections.Generic.Dictionary<string,object>)root[key];
			if(!object.Equals(item["pageUrl"],Page))throw new FormatException();string v=(string)item["version"];
			if(Parse(v,key=="rc")>cur)return v;
		}return "";
	}
	/// <summary>
	/// A stored stamp younger than one day (864000000000 ticks) and not in the future means not
	/// due. Otherwise the current time is written before the fetch, so a failed check still waits a
	/// day.
	/// </summary>
	public static bool Due(string dir,DateTime utc){
		Directory.CreateDirectory(dir);
		using(FileStream s=new FileStream(Path.Combine(dir,"update-check.utc"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
			byte[] b=new byte[8];
			if(s.Read(b,0,8)==8){long last=BitConverter.ToInt64(b,0);if(last>=0&&last<=utc.Ticks&&utc.Ticks-last<864000000000L)return false;}
			s.Position=0;byte[] now=BitConverter.GetBytes(utc.Ticks);s.Write(now,0,8);
			return true;
		}
	}
	public static string Fetch(){
		HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://navi-updates.example/bve-navi/releases.json");
		request.AllowAutoRedirect=false;request.Timeout=6000;request.ReadWriteTimeout=6000;
		using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){
			if(response.StatusCode!=HttpStatusCode.OK||!string.Equals(response.ContentType.Split(';')[0].Trim(),"application/json",StringComparison.OrdinalIgnoreCase))return null;
			// The buffer holds one byte more than Limit, so a body longer than Limit fills past it
			// and is refused. The strict UTF-8 decoder throws on invalid bytes.
			using(Stream stream=response.GetResponseStream()){byte[] b=new byte[Limit+1];int used=0,got;while((got=stream.Read(b,used,b.Length-used))>0){used+=got;if(used>Limit)return null;}
				string body=new UTF8Encoding(false,true).GetString(b,0,used).TrimStart('\uFEFF');return Select(body,Current);}
		}
	}
}
