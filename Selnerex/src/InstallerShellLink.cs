namespace Selnerex;

using System.Runtime.InteropServices;

// the other half of Installer.Shortcut: the shell's link object, made through COM
public static partial class Installer
{
	static partial class Shortcut
	{
		/// <summary>
		/// CLSID_ShellLink; new ShellLink() creates the shell's object, which implements
		/// IShellLinkW and IPersistFile.
		/// </summary>
		[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
		class ShellLink
		{
		}
	}
}
