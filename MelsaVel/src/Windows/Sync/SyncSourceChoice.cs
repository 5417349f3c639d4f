using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Windows.Sync
{
	/// <summary>What a selection of the source tree asks a copy to move.</summary>
	internal sealed class SyncSourceChoice
	{
		/// <summary>The source database is moved whole.</summary>
		public bool IsWholeDatabase { get; set; }

		/// <summary>The relations a selection names.</summary>
		public HashSet<SyncObjectName> Checked { get; set; } = new HashSet<SyncObjectName>();

		/// <summary>The views a selection names, that a schema holds none of.</summary>
		public List<SyncObjectName> AddedViews { get; set; } = new List<SyncObjectName>();

		/// <summary>
		/// The set and list are copied, so changing a clone does not change the choice it came
		/// from; the object names themselves are shared.
		/// </summary>
		public SyncSourceChoice Clone()
		{
			var copy = new SyncSourceChoice();
			copy.IsWholeDatabase = IsWholeDatabase;
			copy.Checked = new HashSet<SyncObjectName>(Checked);
			copy.AddedViews = AddedViews.ToList();
			return copy;
		}
	}
}
