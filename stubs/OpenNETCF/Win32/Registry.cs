// A stand-in for the device's OpenNETCF.Win32 registry classes, for running on Mono: each call is
// handed on to Mono's own Microsoft.Win32.Registry, which keeps the current user's keys under
// ~/.mono/registry and the classes root in its machine store (/etc/mono/registry).
using System;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// The registry's root keys
	/// </summary>
	public sealed class Registry
	{
		public static readonly RegistryKey CurrentUser = new RegistryKey(Microsoft.Win32.Registry.CurrentUser);
		public static readonly RegistryKey ClassesRoot = new RegistryKey(Microsoft.Win32.Registry.ClassesRoot);

		private Registry()
		{
		}
	}

	/// <summary>
	/// One registry key; a key that is not there opens as null
	/// </summary>
	public class RegistryKey
	{
		private Microsoft.Win32.RegistryKey m_Key;

		internal RegistryKey(Microsoft.Win32.RegistryKey key)
		{
			m_Key = key;
		}

		private static RegistryKey Wrap(Microsoft.Win32.RegistryKey key)
		{
			return key == null ? null : new RegistryKey(key);
		}

		public RegistryKey CreateSubKey(string subkey)
		{
			return Wrap(m_Key.CreateSubKey(subkey));
		}

		public RegistryKey OpenSubKey(string name)
		{
			return OpenSubKey(name, false);
		}

		/// <summary>
		/// A name of only "\" is the key itself (the reader opens the classes root so).
		/// </summary>
		public RegistryKey OpenSubKey(string name, bool writable)
		{
			if (name.Trim('\\') == "")
				return this;
			return Wrap(m_Key.OpenSubKey(name, writable));
		}

		public object GetValue(string name, object defaultValue)
		{
			return m_Key.GetValue(name, defaultValue);
		}

		public void SetValue(string name, object value)
		{
			m_Key.SetValue(name, value);
		}

		public void Close()
		{
			m_Key.Close();
		}
	}
}
