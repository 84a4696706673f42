/*
 * Checks that a list built for "Scene" with count 3 starts empty, keeps one current mode and
 * ignores "Scene 9". Its owner is told once for each accepted change.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace Dreame.Tests
{
	public class ButtonListTests : ICPLLCOwner
	{
		public string coverType => "list";
		public int changes;
		public void onListChanged(CPLLCSDKExtensionUIButtonList list) { changes++; }

		[Fact]
		public void interlockSelectsOneModeAtATime()
		{
			var list = new CPLLCSDKDeviceListInterlock(this, new SOLNOTECListButtonsDevice { Name = "Lounge" }, "Scene", 3);
			Assert.Equal(string.Empty, list.Current);
			list.setMode("Scene 2");
			Assert.Equal("Scene 2", list.Current);
			list.setMode("Scene 3");
			Assert.Equal("Scene 3", list.Current);
			list.setMode("Scene 9");
			Assert.Equal("Scene 3", list.Current);
			// The two changes are Scene 2 and Scene 3; the ignored Scene 9 raises none.
			Assert.Equal(2, changes);
		}
	}
}
