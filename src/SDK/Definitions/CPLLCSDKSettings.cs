namespace SOLNOTEC.SDK.Definitions
{
	/// <summary>How an extension runs: as a standalone extension or paired by a platform, and under test.</summary>
	public class CPLLCSDKSettings
	{
		public bool isExtension = true;
		public bool isTesting;
	}
}
