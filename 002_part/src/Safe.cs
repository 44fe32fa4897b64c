/*
 * Under tests folder containment by path prefix, and Plain refuses reparse points along a whole
 * path. Resolve uses both to admit only relative references to existing files inside an allowed
 * folder.
 */
using System;
using System.IO;

/// <summary>読み込み前のファイル安全確認を行います。</summary>
internal static class Safe
{
	/// <summary>指定したファイルが親フォルダ配下にあるか判定します。</summary>
	/// <param name="root">配下とみなす親フォルダの絶対パスです。</param>
	/// <param name="path">判定するファイルの絶対パスです。</param>
	/// <returns>親フォルダ配下にある場合は<c>true</c>を返します。</returns>
	public static bool Under(string root, string path)
	{
		// The added backslash stops sibling prefixes from matching: C:\A accepts C:\A\x but not
		// C:\AB\x.
		return path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>対象自身とそのすべての親フォルダが、ファイルシステム上のリンクでないことを確認します。</summary>
	/// <param name="p">確認する絶対パスです。</param>
	public static void Plain(string p)
	{
		// Each step drops one segment until GetDirectoryName returns null past the root; levels
		// that do not exist are skipped.
		for (; p != null; p = Path.GetDirectoryName(p))
		{
			try
			{
				if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
				{
					throw new InvalidDataException("リンクは対象外です。" + p);
				}
			}
			catch (FileNotFoundException)
			{
				continue;
			}
			catch (DirectoryNotFoundException)
			{
				continue;
			}
		}
	}
	/// <summary>参照パスを配置元フォルダ配下の実在ファイルに限定して解決します。</summary>
	/// <param name="root">参照先として許容するフォルダの絶対パスです。</param>
	/// <param name="file">配置元ファイルの絶対パスです。</param>
	/// <param name="value">ファイル内で指定された参照値です。</param>
	/// <returns>安全な場合は解決済みの絶対パスを返します。そうでない場合はnullを返します。</returns>
	public static string Resolve(string root, string file, string value)
	{
		// Colons and rooted values are refused, so a reference is always combined relative to the
		// source file's folder.
		if (String.IsNullOrWhiteSpace(value) || value.Contains(":") || Path.IsPathRooted(value))
		{
			return null;
		}
		// GetFullPath collapses .. segments before the containment check, so a reference such as
		// a/../../x is judged by where it really lands.
		var resolved = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), value));
		if (!Under(root, resolved) || !File.Exists(resolved))
		{
			return null;
		}
		Plain(resolved);
		return resolved;
	}
}
