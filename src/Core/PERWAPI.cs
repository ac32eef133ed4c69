/*
 * Small holder types that the symbol writer reads from: a source file's name, a namespace's name
 * and using list, a method's name and namespace, and a PE file.
 */
using System;

namespace BranoMex.Oxygene.PERWAPI
{
	public class SourceFile
	{
		private string name;

		public SourceFile(string name) { this.name = name; }

		public string Name() { return name; }
	}

	public class Namespace
	{
		private string name;
		private string[] usings;

		public Namespace(string name, string[] usings)
		{
			this.name = name;
			// The caller's array is stored as it is, so later changes to it show through
			// UsingList.
			this.usings = usings;
		}

		public string Name() { return name; }

		public string[] UsingList() { return usings; }
	}

	public class MethodDef
	{
		public string MethodName;
		private Namespace ns;

		public MethodDef(string name, Namespace ns)
		{
			MethodName = name;
			this.ns = ns;
		}

		public Namespace GetNamespace() { return ns; }
	}

	public class PEFile
	{
		/// <summary>
		/// NewGuid runs once per instance, so each PEFile has its own module GUID for its lifetime.
		/// </summary>
		private Guid moduleGuid = Guid.NewGuid();

		public Guid GetModuleGuid() { return moduleGuid; }
	}
}
