/*
 * Keeps one level per page number for the file named by FilePath, stored as the XML serialization
 * of the whole Status object. Save reloads the file first, so the change is merged into what is on
 * disk, then rewrites the file. GetLevel reads only the in-memory list and gives 0 for negative or
 * unknown pages.
 */
using System.Collections.Generic;

namespace Sharp.TouchAndTray.WorkareaControls.Sheets {
	public class StatusInfo {
		public int PageNo { get; set; }
		public int Level { get; set; }
	}

	public class Status {
		List<StatusInfo> statusList = new List<StatusInfo>();
		public string FilePath { get; set; }

		public List<StatusInfo> StatusList { get { return statusList; } set { statusList = value; } }

		public int GetLevel(int pageNo) {
			if (pageNo < 0) {
				return 0;
			}
			StatusInfo target = StatusList.Find(s => s.PageNo == pageNo);
			if (target != null) {
				return target.Level;
			}
			return 0;
		}

		/// <summary>
		/// Does nothing without a path or an existing file; otherwise the deserialized list
		/// replaces the current one.
		/// </summary>
		public void Load() {
			if (string.IsNullOrEmpty(FilePath)) {
				return;
			}
			if (!System.IO.File.Exists(FilePath)) {
				return;
			}
			using (var stream = System.IO.File.OpenRead(FilePath)) {
				var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Status));
				Status sts = serializer.Deserialize(stream) as Status;
				this.StatusList = sts.StatusList;
			}
		}

		public void Save(int pageNo, int level) {
			//nullもしくは、pageNoが-１の場合は処理を行わない
			if (string.IsNullOrEmpty(FilePath) || pageNo < 0) {
				return;
			}
			this.Load();
			StatusInfo target = StatusList.Find(s => s.PageNo == pageNo);
			if (target == null) {
				target = new StatusInfo { PageNo = pageNo, Level = level };
				StatusList.Add(target);
			} else {
				target.Level = level;
			}

			using (var stream = System.IO.File.Create(this.FilePath)) {
				var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Status));
				serializer.Serialize(stream, this);
			}
		}

	}
}
