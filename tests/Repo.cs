using System;
using System.IO;
using GARRETRA.BI.AuthenticationService.ClientUserContext;
using GARRETRA.BI.StoredProcessService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The test repository file and its stored processes.
	/// </summary>
	static class Repo
	{
		internal static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

		internal static UserContext User()
		{
			return new UserContext(Path.Combine(Data, "repository.xml"), "jdoe");
		}

		internal static StoredProcess Load(string name)
		{
			return new StoredProcess(User(), "/Shared/Reports/" + name);
		}

		/// <summary>
		/// A new empty folder under the temporary folder.
		/// </summary>
		internal static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
	}
}
