/*
 * Resolves a template file name to a path. A file next to the executable is preferred; otherwise
 * the embedded resource is extracted to a temp folder for each version.
 */
using System;
using System.IO;
using System.Reflection;

namespace FileAuthorityDesigner;

/// <summary>
/// 出力に使うテンプレートファイルの場所を返す。
/// </summary>
public static class OutputTemplate
{
	// 実行フォルダーにあればそれを、なければ埋め込みリソースを一時フォルダーへ展開して返す
	public static string Path(string strFileName)
	{
		string strLocalPath = System.IO.Path.Combine(AppContext.BaseDirectory, strFileName);
		if (File.Exists(strLocalPath)) {
			return strLocalPath;
		}
		Assembly assembly = typeof(OutputTemplate).Assembly;
		using (Stream stream = assembly.GetManifestResourceStream("Embedded.Templates." + strFileName)) {
			if (stream is null) {
				return strLocalPath;
			}
			// The folder name includes the assembly version, so builds of different versions
			// extract to separate folders.
			string strDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "FAD_" + assembly.GetName().Version.ToString());
			Directory.CreateDirectory(strDirectory);
			string strExtractedPath = System.IO.Path.Combine(strDirectory, strFileName);
			// Extraction runs again only when the file is missing or its length differs. A
			// uniquely named temp file is written first and then copied over the target, and an
			// IOException on the copy keeps the existing file.
			if (! File.Exists(strExtractedPath) || new FileInfo(strExtractedPath).Length != stream.Length) {
				string strTempPath = strExtractedPath + "." + Guid.NewGuid().ToString("N");
				using (FileStream fs = File.Create(strTempPath)) {
					stream.CopyTo(fs);
				}
				try {
					File.Copy(strTempPath, strExtractedPath, true);
				} catch (IOException) {
					// 別のプロセスが展開済みのファイルを使っているときはそれを使う
				}
				File.Delete(strTempPath);
			}
			return strExtractedPath;
		}
	}
}
