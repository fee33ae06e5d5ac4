// Stand-in for the sign-on and connection services (namespaces GARRETRA.BI.AuthenticationService.*).
// Not that product: a user is a Person of the repository file (no password check), and a connection
// hands out the server stand-ins of StandIns for the repository's logical servers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Xml;
using StandIns;

namespace GARRETRA.BI.AuthenticationService.ClientUserContext
{
	public class UserContext
	{
		private readonly XmlDocument _repository = new XmlDocument();
		private readonly XmlElement _person;
		private readonly string _repositoryFolder;
		private readonly Dictionary<string, object> _objectKeeper = new Dictionary<string, object>();

		public UserContext(string repositoryFile, string userId)
		{
			_repository.Load(repositoryFile);
			_repositoryFolder = Path.GetDirectoryName(Path.GetFullPath(repositoryFile));
			foreach (XmlElement p in _repository.SelectNodes("/Repository/Person"))
			{
				if (p.GetAttribute("UserId") == userId)
					_person = p;
			}
			if (_person == null)
				throw new UserContextException("No person with user id '" + userId + "' in the repository.");
		}

		public Dictionary<string, object> ObjectKeeper
		{
			get { return _objectKeeper; }
		}

		public string ResolvedIdentity
		{
			get { return _person.GetAttribute("UserId"); }
		}

		public Login GetLogin(string domain)
		{
			foreach (XmlElement l in _person.SelectNodes("Login"))
			{
				if (l.GetAttribute("Domain") == domain)
					return new Login(l.GetAttribute("UserId"), new NetworkCredential("", l.GetAttribute("Password")).SecurePassword);
			}
			throw new UserContextException("No login for domain '" + domain + "'.");
		}

		internal XmlDocument Repository
		{
			get { return _repository; }
		}

		internal XmlElement Person
		{
			get { return _person; }
		}

		internal string RepositoryFolder
		{
			get { return _repositoryFolder; }
		}
	}

	public class Login
	{
		private readonly string _userId;
		private readonly SecureString _password;

		internal Login(string userId, SecureString password)
		{
			_userId = userId;
			_password = password;
		}

		public string UserID
		{
			get { return _userId; }
		}

		public SecureString SecurePassword
		{
			get { return _password; }
		}
	}

	[Serializable]
	public class UserContextException : Exception
	{
		public UserContextException(string message)
			: base(message)
		{
		}
	}
}

namespace GARRETRA.BI.AuthenticationService.ConnectionFactory
{
	using GARRETRA.BI.AuthenticationService.ClientUserContext;

	public static class ConnectionService
	{
		public static Connection CreateObjectByUserContext(object options, string logicalServerName, UserContext userContext)
		{
			foreach (XmlElement s in userContext.Repository.SelectNodes("/Repository/LogicalServer"))
			{
				if (s.GetAttribute("Name") != logicalServerName)
					continue;
				string classId = s.GetAttribute("ClassIdentifier");
				if (string.Equals(classId, "15931E31-667F-11D5-8804-00C04F35AC8C", StringComparison.OrdinalIgnoreCase))
				{
					StoredProcessServerImpl server = new StoredProcessServerImpl(userContext.RepositoryFolder);
					return new Connection(() => Com.Wrap<GARRETRAStoredProcess.StoredProcessServer>(server));
				}
				if (string.Equals(classId, "440196D4-90F0-11D0-9F41-00A024BB830C", StringComparison.OrdinalIgnoreCase) ||
					string.Equals(classId, "620963ee-32bf-4128-bf5f-4b0df8ff90eb", StringComparison.OrdinalIgnoreCase))
				{
					WorkspaceImpl workspace = new WorkspaceImpl(userContext.RepositoryFolder, s.GetAttribute("StoredProcessService") == "1.0");
					return new Connection(() => Com.Wrap<GARRETRA.Workspace>(workspace));
				}
				throw new IOMException("Logical server '" + logicalServerName + "' has an unknown class identifier " + classId);
			}
			throw new IOMException("No logical server named '" + logicalServerName + "'.");
		}
	}

	public sealed class Connection : IDisposable
	{
		private Func<object> _wrap;

		internal Connection(Func<object> wrap)
		{
			_wrap = wrap;
		}

		public object Interface
		{
			get
			{
				if (_wrap == null)
					throw new ObjectDisposedException("Connection");
				return _wrap();
			}
		}

		public void Dispose()
		{
			_wrap = null;
		}
	}

	[Serializable]
	public class IOMException : Exception
	{
		public IOMException(string message)
			: base(message)
		{
		}
	}
}

namespace GARRETRA.BI.AuthenticationService.SecureStringExtention
{
	public static class SecureStringExtensions
	{
		public static SecureString ConvertToSecureString(this string value)
		{
			return new NetworkCredential("", value ?? "").SecurePassword;
		}

		public static string ConvertToString(this SecureString value)
		{
			return value == null ? null : new NetworkCredential("", value).Password;
		}
	}
}
