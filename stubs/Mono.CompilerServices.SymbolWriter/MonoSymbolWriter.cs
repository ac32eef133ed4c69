// Stand-in for the old (Mono 1.x) API of Mono's symbol writer, Mono.CompilerServices.SymbolWriter,
// which no registry serves: only the members that MDBWriter calls, handing the writing on to
// Mono.Cecil's MonoSymbolWriter (Mono.Cecil.Mdb.dll), which writes the real .mdb file.
extern alias Cecil;

using System;
using System.Collections.Generic;
using System.Linq;
using Mdb = Cecil::Mono.CompilerServices.SymbolWriter;

namespace Mono.CompilerServices.SymbolWriter
{
	public interface ISourceFile
	{
		SourceFileEntry Entry { get; }
	}

	public interface ISourceMethod
	{
		string Name { get; }
		int Token { get; }
		int NamespaceID { get; }
	}

	public class SourceFileEntry
	{
		internal Mdb.SourceFileEntry File;
		internal Mdb.CompileUnitEntry Unit;
	}

	internal class MethodDef : Mdb.IMethodDef
	{
		private ISourceMethod method;

		public MethodDef(ISourceMethod method) { this.method = method; }

		public string Name { get { return method.Name; } }
		public int Token { get { return method.Token; } }
	}

	public class MonoSymbolWriter
	{
		private Mdb.MonoSymbolWriter writer;
		private SourceFileEntry methodFile;
		private List<int[]> points = new List<int[]>();

		// Writes fileName + ".mdb".
		public MonoSymbolWriter(string fileName) { writer = new Mdb.MonoSymbolWriter(fileName); }

		public SourceFileEntry DefineDocument(string url)
		{
			SourceFileEntry entry = new SourceFileEntry();
			entry.File = writer.DefineDocument(url);
			entry.Unit = writer.DefineCompilationUnit(entry.File);
			return entry;
		}

		public int DefineNamespace(string name, SourceFileEntry source, string[] usingClauses, int parent)
		{
			return writer.DefineNamespace(name, source.Unit, usingClauses, parent);
		}

		public void CloseNamespace() { writer.CloseNamespace(); }

		// The method's bounds have no place in Mono.Cecil's format.
		public void OpenMethod(ISourceFile file, ISourceMethod method, int startRow, int startColumn, int endRow, int endColumn)
		{
			methodFile = file.Entry;
			writer.OpenMethod(methodFile.Unit, method.NamespaceID, new MethodDef(method));
		}

		public int OpenScope(int offset) { return writer.OpenScope(offset); }

		public void CloseScope(int offset) { writer.CloseScope(offset); }

		public void DefineLocalVariable(int index, string name) { writer.DefineLocalVariable(index, name); }

		// Kept until the method closes: Mono.Cecil's writer wants its points in offset order.
		public void MarkSequencePoint(int offset, int line, int column)
		{
			points.Add(new int[] { offset, line, column });
		}

		public void CloseMethod()
		{
			foreach (int[] point in points.OrderBy(p => p[0]))
				writer.MarkSequencePoint(point[0], methodFile.File, point[1], point[2], false);
			points.Clear();
			writer.CloseMethod();
		}

		public void WriteSymbolFile(Guid guid) { writer.WriteSymbolFile(guid); }
	}
}
