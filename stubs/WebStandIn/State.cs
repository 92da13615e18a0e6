// Stand-in for the web service, for local runs and tests: its in-memory state (users from users.json, tokens, lockouts, connections, stored reports, chunk results, errors).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebStandIn
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public Guid Id { get; set; }
    }

    public class Connection
    {
        public string ClientId { get; set; }
        public DateTime Connected { get; set; }
        public DateTime LastSeen { get; set; }
        public JToken LastPing { get; set; }
    }

    public class State
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, User> _users;
        // token -> (username, stale)
        private readonly Dictionary<string, (string User, bool Stale)> _tokens = new Dictionary<string, (string, bool)>();
        private readonly Dictionary<string, int> _failures = new Dictionary<string, int>();
        private readonly Dictionary<string, DateTime> _lockedUntil = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, Connection> _connections = new Dictionary<string, Connection>();
        private readonly List<(string Path, int Count)> _forcedErrors = new List<(string, int)>();

        public readonly Dictionary<string, JObject> Reports = new Dictionary<string, JObject>();
        public readonly List<JObject> Chunks = new List<JObject>();
        public readonly List<JObject> Errors = new List<JObject>();
        public readonly List<JObject> Notifications = new List<JObject>();

        public int SimVersion { get; set; }
        public int LockoutAttempts { get; set; }
        public TimeSpan LockoutTime { get; set; }
        public TimeSpan ConnectionStale { get; set; }

        public object Lock => _lock;

        public State(string usersFile)
        {
            _users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(usersFile))
                .ToDictionary(x => x.Username.ToLowerInvariant());
        }

        public User FindUser(string username)
        {
            lock (_lock)
            {
                _users.TryGetValue((username ?? "").ToLowerInvariant(), out var user);
                return user;
            }
        }

        public enum LoginResult { Ok, WrongPassword, LockedOut, StaleToken }

        /// <summary>Checks a sign-in; on success token holds the token to hand back (a new one for a password).</summary>
        public LoginResult Login(string username, string password, bool isToken, out string token)
        {
            token = null;
            var name = (username ?? "").ToLowerInvariant();
            lock (_lock)
            {
                if (_lockedUntil.TryGetValue(name, out var until) && until > DateTime.UtcNow)
                {
                    return LoginResult.LockedOut;
                }
                _users.TryGetValue(name, out var user);
                if (isToken)
                {
                    if (user != null && password != null && _tokens.TryGetValue(password, out var t) && t.User == name && !t.Stale)
                    {
                        token = password;
                        return LoginResult.Ok;
                    }
                    return LoginResult.StaleToken;
                }
                if (user != null && user.Password == password)
                {
                    _failures.Remove(name);
                    token = Guid.NewGuid().ToString("N");
                    _tokens[token] = (name, false);
                    return LoginResult.Ok;
                }
                _failures[name] = _failures.GetValueOrDefault(name) + 1;
                if (_failures[name] >= LockoutAttempts)
                {
                    _failures.Remove(name);
                    _lockedUntil[name] = DateTime.UtcNow + LockoutTime;
                    return LoginResult.LockedOut;
                }
                return LoginResult.WrongPassword;
            }
        }

        /// <summary>The user named by ?username=&amp;token= when the token is theirs and not stale, else null.</summary>
        public User CheckToken(string username, string token)
        {
            var name = (username ?? "").ToLowerInvariant();
            lock (_lock)
            {
                if (token != null && _tokens.TryGetValue(token, out var t) && t.User == name && !t.Stale)
                {
                    return _users.GetValueOrDefault(name);
                }
                return null;
            }
        }

        public int MakeTokensStale(string username)
        {
            var name = (username ?? "").ToLowerInvariant();
            lock (_lock)
            {
                var keys = _tokens.Where(x => x.Value.User == name).Select(x => x.Key).ToList();
                foreach (var k in keys)
                {
                    _tokens[k] = (name, true);
                }
                return keys.Count;
            }
        }

        public void Unlock(string username)
        {
            var name = (username ?? "").ToLowerInvariant();
            lock (_lock)
            {
                _lockedUntil.Remove(name);
                _failures.Remove(name);
            }
        }

        /// <summary>
        /// Every user is free: one live client. Returns the client id holding the slot, or null when another live client
        /// holds it. A client unseen for ConnectionStale no longer counts; the same client id may connect again.
        /// </summary>
        public string Connect(string username, string clientId, JToken ping)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                if (_connections.TryGetValue(username, out var c) && now - c.LastSeen < ConnectionStale)
                {
                    if (string.IsNullOrEmpty(clientId) || c.ClientId != clientId)
                    {
                        return null;
                    }
                    c.LastSeen = now;
                    c.LastPing = ping ?? c.LastPing;
                    return c.ClientId;
                }
                c = new Connection
                {
                    ClientId = string.IsNullOrEmpty(clientId) ? Guid.NewGuid().ToString("N") : clientId,
                    Connected = now,
                    LastSeen = now,
                    LastPing = ping
                };
                _connections[username] = c;
                return c.ClientId;
            }
        }

        public void Disconnect(string username, string clientId)
        {
            lock (_lock)
            {
                if (_connections.TryGetValue(username, out var c) && c.ClientId == clientId)
                {
                    _connections.Remove(username);
                }
            }
        }

        public Dictionary<string, Connection> ConnectionsCopy()
        {
            lock (_lock)
            {
                return new Dictionary<string, Connection>(_connections);
            }
        }

        /// <summary>Makes the next count requests whose path starts with path answer 500.</summary>
        public void ForceErrors(string path, int count)
        {
            lock (_lock)
            {
                _forcedErrors.Add((path.Trim('/'), count));
            }
        }

        public bool TakeForcedError(string path)
        {
            path = path.Trim('/');
            lock (_lock)
            {
                var i = _forcedErrors.FindIndex(x => path.StartsWith(x.Path, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    return false;
                }
                var e = _forcedErrors[i];
                if (e.Count <= 1)
                {
                    _forcedErrors.RemoveAt(i);
                }
                else
                {
                    _forcedErrors[i] = (e.Path, e.Count - 1);
                }
                return true;
            }
        }
    }
}
