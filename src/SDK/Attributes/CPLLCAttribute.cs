namespace SOLNOTEC.SDK.Attributes
{
	/// <summary>One configuration value of a driver, as the installer gave it, and whether it is in error.</summary>
	public class CPLLCAttribute
	{
		public string id = string.Empty;
		public string label = string.Empty;
		public string value = string.Empty;
		public bool required;
		public bool isNumber;
		public bool isSaved;
		public long minimum;
		public long maximum;
		public bool isError;
		public string error = string.Empty;
	}
}
