/*
 * Exposes named string properties and logging through ISession, either forwarded to a WiX
 * installer session or kept in an in-memory dictionary. The extension methods store the token, the
 * registry token path and the key type under fixed property names. Any ISession implementation can
 * be used with them. The key type is stored as its enum name and parsed back on read.
 */
using System;
using System.Collections.Generic;

namespace PrinoDor.Installer.Lib
{
    public class PrinoDorSession : ISession
    {
        /// <summary>
        /// The wrapper keeps no state of its own, so every read and write goes straight to this
        /// session.
        /// </summary>
        WixToolset.Dtf.WindowsInstaller.Session _session;

        public PrinoDorSession(WixToolset.Dtf.WindowsInstaller.Session session)
        {
            _session = session;
        }

        /// <summary>
        /// Each call builds a new wrapper, so several wrappers can share one underlying session.
        /// </summary>
        public static PrinoDorSession From(WixToolset.Dtf.WindowsInstaller.Session session)
        {
            return new PrinoDorSession(session);
        }

        public void Log(string message)
        {
            // Every message gets the same fixed prefix in the installer log.
            _session.Log("PrinoDorLog => " + message);
        }

        public string this[string name]
        {
            get
            {
                return _session[name];
            }
            set
            {
                _session[name] = value;
            }
        }
    }

    public static class SessionExtensions
    {
        public static PrinoDorSession ConvertToPrinoDor(this WixToolset.Dtf.WindowsInstaller.Session session)
        {
            return new PrinoDorSession(session);
        }

        public static string GetToken(this ISession session)
        {
            return session["TOKEN"];
        }

        public static void SetToken(this ISession session, string token)
        {
            session["TOKEN"] = token;
        }

        public static string GetRegistryTokenPath(this ISession session)
        {
            return session["REGISTRY_TOKEN_PATH"];
        }

        public static void SetRegistryTokenPath(this ISession session, string path)
        {
            session["REGISTRY_TOKEN_PATH"] = path;
        }

        public static void SetKeyType(this ISession session, KeyType keyType)
        {
            session["KEY"] = keyType.ToString();
        }

        public static KeyType GetKeyType(this ISession session)
        {
            // A missing or unparsable value throws instead of falling back to a default key type.
            var value = session["KEY"];
            if (Enum.TryParse<KeyType>(value, out var keyType))
            {
                return keyType;
            }
            throw new InvalidOperationException($"Invalid KeyType value: {value}");
        }
    }

    public class MockSession : ISession
    {
        private readonly Dictionary<string, string> _vars = new Dictionary<string, string>();
        /// <summary>
        /// A name that was never set reads as null rather than throwing, and setting a name
        /// overwrites any earlier value.
        /// </summary>
        public string this[string name] { get => (_vars.ContainsKey(name)) ? _vars[name] : null; set => _vars[name] = value; }

        public void Log(string message)
        {
            Utils.Log(message);
        }
    }

    public class PrinoDorGuiSession : ISession
    {
        private readonly Dictionary<string, string> _vars = new Dictionary<string, string>();
        /// <summary>
        /// Values stay in this dictionary only and never reach an installer session.
        /// </summary>
        public string this[string name] { get => (_vars.ContainsKey(name)) ? _vars[name] : null; set => _vars[name] = value; }

        public void Log(string message)
        {
            Utils.Log(message);
        }
    }
}
