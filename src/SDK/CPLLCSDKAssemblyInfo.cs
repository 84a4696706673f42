namespace SOLNOTEC.SDK
{
	public static class CPLLCSDKAssemblyInfo
	{
		public static readonly string ASSEMBLYVERSION = typeof(CPLLCSDKAssemblyInfo).Assembly.GetName().Version.ToString();
		public const string ASSEMBLYGUID = "5d0b6f2e-8c1a-4e57-9b3d-2f6a41c7e9b8";
	}
}
