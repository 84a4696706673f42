using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>The owner of button lists: how they are drawn, and who hears when one changes.</summary>
	public interface ICPLLCOwner
	{
		string coverType { get; }
		void onListChanged(CPLLCSDKExtensionUIButtonList list);
	}

	/// <summary>
	/// A list of buttons for one item, numbered from the first join: button i stands for the mode
	/// "item i".
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		protected readonly ICPLLCOwner owner;
		protected readonly List<string> modes;
		public readonly string coverType;
		public readonly int join;

		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int join, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			this.join = join;
			modes = Enumerable.Range(1, number).Select(i => item + " " + i).ToList();
		}
	}

	/// <summary>A button list of which one button is selected at a time.</summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		private int selected = -1;

		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int join, string item, int number) :
			base(owner, coverType, join, item, number)
		{
		}

		/// <summary>The selected mode, or empty.</summary>
		public string Current { get { return selected < 0 ? string.Empty : modes[selected]; } }

		/// <summary>Selects the button of the mode and releases the others; an unknown mode changes nothing.</summary>
		public void setMode(string mode)
		{
			var index = modes.IndexOf(mode);
			if (index < 0 || index == selected)
				return;
			selected = index;
			owner?.onListChanged(this);
		}
	}
}
