/*
 * Keeps a process-wide registry of sessions, each pointing at a shared server entry whose
 * ExecutionContext is reference-counted. A new session is set up in three steps: LockSession
 * creates and holds a Mutex for the id, UnlockSession with a timeout and context registers the
 * session and releases the mutex, and ServerFromSessionId waits on any pending mutex before
 * returning the shared context. Sessions end through RemoveSession or a background sweep of idle
 * ones, and dropping the last session of a server disposes its context. Nested locks are always
 * taken in the order _sessionLocks, _sessions, _servers.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GARRETRA.BI.StoredProcessService
{
	using GARRETRA.BI.StoredProcessService.Exec;
	using Meta = GARRETRA.BI.Metadata.PrimaryTypes;

	static class SessionManager
	{
		class SessionInfo
		{
			public string Id;
			public DateTime LastUsed = DateTime.Now;
			public TimeSpan Timeout = new TimeSpan(0, 0, 0);
			public string ServerId = "";

			public SessionInfo(string id)
			{
				Id = id;
			}
		}

		class ServerInfo
		{
			public string Id;
			public ExecutionContext ExecutionContext;
			/// <summary>
			/// Counts the sessions in _sessions that point at this server; the context is disposed
			/// when the count drops to zero.
			/// </summary>
			public int RefCnt;

			public ServerInfo(string id)
			{
				Id = id;
			}
		}

		static Dictionary<string, SessionInfo> _sessions;
		static Dictionary<string, ServerInfo> _servers;
		static Dictionary<string, Mutex> _sessionLocks;

		static SessionManager()
		{
			_sessions = new Dictionary<string, SessionInfo>();
			_servers = new Dictionary<string, ServerInfo>();
			_sessionLocks = new Dictionary<string, Mutex>();

			Thread thread = new Thread(new ThreadStart(Watcher));
			thread.IsBackground = true;
			thread.Start();
		}

		static void Watcher()
		{


			List<string> expiredIds = new List<string>();

			while (true)
			{
				Thread.Sleep(new TimeSpan(0, 5, 0));

				lock (_sessions)
				{
					lock (_servers)
					{
						foreach (SessionInfo si in _sessions.Values)
						{
							// Example: with a 10-minute timeout, a session last used at time t
							// expires after t+10 min, but the sweep runs only every 5 minutes, so
							// it is removed by t+15 min at the latest unless ServerFromSessionId
							// catches it first.
							TimeSpan idleTime = DateTime.Now - si.LastUsed;

							if (idleTime > si.Timeout)
							{
								// Ids are collected first and removed afterwards because a
								// Dictionary cannot be changed while its Values are being
								// enumerated.
								expiredIds.Add(si.Id);
							}
						}

						expiredIds.ForEach(delegate(string id) { PrivateRemoveSession(id); });
						expiredIds.Clear();
					}
				}
			}
		}

		/// <summary>
		/// Refreshes a known session. For a new id it creates and holds a Mutex so lookups wait
		/// until setup ends, and a repeated call while the id is pending returns at once.
		/// UnlockSession must run on this same thread, since only the owning thread can release a
		/// Mutex.
		/// </summary>
		public static void LockSession(string sessionId)
		{
			lock (_sessions)
			{
				if (_sessions.ContainsKey(sessionId))
				{
					SessionInfo si = _sessions[sessionId];
					si.LastUsed = DateTime.Now;
					return;
				}
			}
			lock (_sessionLocks)
			{
				if (_sessionLocks.ContainsKey(sessionId))
				{
					return;
				}
				// Taken once by WaitOne below, so other threads calling ServerFromSessionId block
				// until the unlock.
				Mutex m = new Mutex(false);
				_sessionLocks.Add(sessionId, m);
				m.WaitOne();
			}

		}

		public static void UnlockSession(string sessionId)
		{
			lock (_sessionLocks)
			{
				if (!_sessionLocks.ContainsKey(sessionId))
				{
					return;
				}

				Mutex m = _sessionLocks[sessionId];
				m.ReleaseMutex();
				_sessionLocks.Remove(sessionId);
			}
		}

		/// <summary>
		/// Registers the session only if it was locked first; without a pending lock, the timeout
		/// and context are ignored.
		/// </summary>
		public static void UnlockSession(String sessionId,
			TimeSpan timeout, ExecutionContext execContext)
		{
			lock (_sessionLocks)
			{
				if (!_sessionLocks.ContainsKey(sessionId))
				{
					return;
				}

				AddUpdateSession(sessionId, timeout, execContext);
				Mutex m = _sessionLocks[sessionId];
				m.ReleaseMutex();
				_sessionLocks.Remove(sessionId);
			}
		}

		/// <summary>
		/// Waits for a session still being set up. The mutex is read under the lock, but waited
		/// for outside it, because UnlockSession needs that lock to release it.
		/// </summary>
		static void WaitForUnlock(string sessionId)
		{
			Mutex m;
			lock (_sessionLocks)
				_sessionLocks.TryGetValue(sessionId, out m);
			if (m != null)
			{
				m.WaitOne();
				m.ReleaseMutex();
			}
		}

		public static ExecutionContext ServerFromSessionId(string sessionId)
		{
			WaitForUnlock(sessionId);
			lock (_sessions)
			{
				if (_sessions.ContainsKey(sessionId))
				{
					SessionInfo si = _sessions[sessionId];
					lock (_servers)
					{
						if (si.LastUsed.Add(si.Timeout) < DateTime.Now)
						{
							PrivateRemoveSession(sessionId);
							throw new NotSupportedException(Localize.Text("This session ({0}) has timed out",
								sessionId));
						}

						if (_servers.ContainsKey(si.ServerId))
						{
							si.LastUsed = DateTime.Now;
							ServerInfo s = _servers[si.ServerId];
							return s.ExecutionContext;
						}
						else
						{
							throw new NotSupportedException(Localize.Text("Invalid Session Server Id") + sessionId);
						}
					}

				}
				else
				{
					throw new NotSupportedException(Localize.Text("Invalid Session Id", sessionId));
				}
			}
		}

		/// <summary>
		/// An existing session only gets LastUsed refreshed. A new one is keyed to its workspace's
		/// UniqueIdentifier; if that server is already registered, its stored context is reused and
		/// the one passed in is not kept.
		/// </summary>
		private static void AddUpdateSession(string sessionId, TimeSpan timeout, ExecutionContext execContext)
		{
			lock (_sessions)
			{
				SessionInfo si;
				if (_sessions.ContainsKey(sessionId))
				{
					si = _sessions[sessionId];
					si.LastUsed = DateTime.Now;

					return;
				}

				si = new SessionInfo(sessionId);
				si.ServerId = ((Workspace)execContext.StoredProcessServer.ServerWorkSpace).UniqueIdentifier;
				si.Timeout = timeout;
				_sessions.Add(sessionId, si);

				lock (_servers)
				{
					ServerInfo server;
					if (_servers.ContainsKey(si.ServerId))
					{
						server = _servers[si.ServerId];
						++server.RefCnt;

						return;
					}

					server = new ServerInfo(si.ServerId);
					server.ExecutionContext = execContext;
					++server.RefCnt;
					_servers.Add(si.ServerId, server);
				}

			}
		}

		/// <summary>
		/// Due to timeout processing, we may not know if the sessionid is
		/// already locked.  So we use two versions.  One calls the other
		/// after waiting for the session to be unlocked.
		/// </summary>
		private static void PrivateRemoveSession(string sessionId)
		{
			if (_sessions.ContainsKey(sessionId))
			{
				SessionInfo si = _sessions[sessionId];

				ServerInfo server = _servers[si.ServerId];
				--server.RefCnt;
				if (server.RefCnt <= 0)
				{
					// Errors while closing the context are ignored, so the server and session
					// entries are still removed.
					try
					{
						server.ExecutionContext.SessionGenerated = false;
						server.ExecutionContext.KeepConnectedAfterExecute = false;
						server.ExecutionContext.Dispose();
					}
					catch
					{

					}
					server.ExecutionContext = null;
					_servers.Remove(si.ServerId);
				}

				_sessions.Remove(sessionId);
			}
		}

		public static void RemoveSession(string sessionId)
		{
			if (String.IsNullOrEmpty(sessionId))
				return;

			WaitForUnlock(sessionId);

			lock (_sessions)
			{

				lock (_servers)
				{
					PrivateRemoveSession(sessionId);
				}
			}
		}
	}
}
