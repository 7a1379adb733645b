// Stand-in for System.Runtime.InteropServices.RegistrationServices, which Mono does not implement.
// COM registration belongs to Windows: this does its registry work in the registry that Mono
// provides, for the public classes that carry Guid and ProgId attributes. The cylavex program
// compiles it only when it is not built on Windows, where the real one stays in use.
using System;
using System.Collections.Generic;
using System.Reflection;

using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
	public class RegistrationServices
	{
		public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
		{
			bool found = false;
			foreach (Type type in ComClasses(assembly))
			{
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(ProgId(type) + "\\CLSID"))
				{
					key.SetValue("", ClassId(type));
				}
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + ClassId(type) + "\\ProgId"))
				{
					key.SetValue("", ProgId(type));
				}
				using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + ClassId(type) + "\\InprocServer32"))
				{
					key.SetValue("Class", type.FullName);
					key.SetValue("Assembly", assembly.FullName);
					key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
					if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
					{
						key.SetValue("CodeBase", assembly.CodeBase);
					}
				}
				found = true;
			}
			return found;
		}

		public bool UnregisterAssembly(Assembly assembly)
		{
			bool found = false;
			foreach (Type type in ComClasses(assembly))
			{
				Registry.ClassesRoot.DeleteSubKeyTree(ProgId(type), false);
				Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\" + ClassId(type), false);
				found = true;
			}
			return found;
		}

		private static IEnumerable<Type> ComClasses(Assembly assembly)
		{
			foreach (Type type in assembly.GetExportedTypes())
			{
				if (type.IsClass && Attribute.IsDefined(type, typeof(GuidAttribute)) && Attribute.IsDefined(type, typeof(ProgIdAttribute)))
				{
					yield return type;
				}
			}
		}

		private static string ProgId(Type type)
		{
			return ((ProgIdAttribute) Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute))).Value;
		}

		private static string ClassId(Type type)
		{
			return type.GUID.ToString("B").ToUpper();
		}
	}
}
