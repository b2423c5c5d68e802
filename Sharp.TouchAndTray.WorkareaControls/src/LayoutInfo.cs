/*
 * Reads and writes a list of per-item layout records as XML with XmlSerializer and stamps a
 * version on each record: records written here are marked 1.1, and records read without one are
 * taken as 1.0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Sharp.TouchAndTray.WorkareaControls
{
    [Serializable]
    public class LayoutInfo
    {
        #region Item（XML要素）
		public string Type { get; set; }
		public ItemStatus Status { get; set; }
		public ItemLayoutInfo ItemLayout { get; set; }
		public StackLayoutInfo StackLayout { get; set; }

		public string Xml { get; set; }

        public int Zindex { get; set; }

        public string Version;
        #endregion

		/// <summary>
		/// XMLファイルからLayoutInfoのリストを取得します。
		/// </summary>
		public static List<LayoutInfo> Deserialize(System.IO.FileStream stream)
		{
			XmlSerializer xmlserializer = new XmlSerializer(typeof(List<LayoutInfo>));

			List<LayoutInfo> layoutList = xmlserializer.Deserialize(stream) as List<LayoutInfo>;

            foreach (LayoutInfo item in layoutList)
            {
                // A missing Version element deserializes as null; ItemLayout.Verion is also forced
                // to 1.0, because its field initializer would otherwise leave it at 1.1.
                if (item.Version == null)
                {
                    item.Version = item.ItemLayout.Verion = "1.0";
                }
            }

			return layoutList;
		}

		/// <summary>
		/// LayoutInfoのリストからXMLファイルを作成します。
		/// </summary>
		public static void Serialize(System.IO.FileStream stream, List<LayoutInfo> layoutList)
		{

            foreach (LayoutInfo item in layoutList)
            {
                // Every record is stamped before writing, which replaces any version it was read
                // with.
                item.Version = "1.1";
            }

            XmlSerializer xmlserializer = new XmlSerializer(typeof(List<LayoutInfo>));

			xmlserializer.Serialize(stream, layoutList);
		}
    }
}
