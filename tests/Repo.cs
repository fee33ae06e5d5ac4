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
    }
}
