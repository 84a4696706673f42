using System;

namespace SOLNOTEC.SDK.Interfaces
{
	/// <summary>What an extension uses of the platform that runs it.</summary>
	public interface ICPLLCLogic
	{
		void toConsole(string data);
		void onException(string area, Exception ex);
	}
}
