/*
 * Saves and restores a list of network path strings as Settings.xml beside the executable, storing
 * each string as the UNC field of a NetworkPlace through XmlSerializer.
 */
using System.Collections.Generic;
using System.IO;
using Alsarex.Shared;
using System.Xml.Serialization;

namespace FileAuthorityDesigner.Lib
{
	/// <summary>
	/// Settings.xml へネットワークパスの配列を入出力する
	/// </summary>
	internal static class NetworkPlacesFile
	{
		/// <summary>
		/// Settings.xml のパス
		/// </summary>
		public static string FullPath
		{
			get { return Path.Combine(AppEnvironment.ExecutableDirectory, "Settings.xml"); }
		}

		/// <summary>
		/// Settings.xml から配列を取得
		/// </summary>
		public static string[] Load()
		{
			if (!File.Exists(FullPath)) {
				// A missing file gives null, while a file that deserializes to no array gives an
				// empty array.
				return null;
			}

			using (FileStream fs = new FileStream(FullPath, FileMode.Open, FileAccess.Read)) {

				XmlSerializer serializer = new XmlSerializer(typeof(NetworkPlace[]));
				NetworkPlace[] values = (NetworkPlace[])serializer.Deserialize(fs);

				List<string> result = new List<string>();
				if (values != null) {
					foreach (NetworkPlace value in values) {
						// Entries are returned in file order, and a place element without a UNC
						// value yields a null string in the result.
						result.Add(value.UNC);
					}
				}
				return result.ToArray();
			}
		}

		/// <summary>
		/// 配列を Settings.xml に出力
		/// </summary>
		public static void Save(IEnumerable<string> places)
		{
			List<NetworkPlace> outValues = new List<NetworkPlace>();
			foreach (string place in places) {
				outValues.Add(new NetworkPlace { UNC = place });
			}
			// FileMode.Create truncates an existing file, so each save replaces the whole list.
			using (FileStream fs = new FileStream(FullPath, FileMode.Create)) {

				XmlSerializer serializer = new XmlSerializer(typeof(NetworkPlace[]));
				serializer.Serialize(fs, outValues.ToArray());
			}
		}
	}

	/// <summary>
	/// ネットワークパス
	/// </summary>
	[XmlType("SettingsAtExecutePath")]
	public sealed class NetworkPlace
	{
		/// <summary>
		/// \\0000-PC と、 M: の記述
		/// </summary>
		public string UNC;
	}
}
