using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;

namespace DebugSymbols
{
	public class MethodSymbols: IComparable, Mono.CompilerServices.SymbolWriter.ISourceMethod
	{
		public int MethodToken;
		public string MethodName;
		internal int NamespaceIndex;
		public BranoMex.Oxygene.PERWAPI.Namespace ScopeNamespace;
		public ScopeInfo RootScope = null;
		internal ScopeInfo CurrentScope = null;
		internal int StartLine = 0, StartColumn = 0, EndLine = 0, EndColumn = 0;
		internal BranoMex.Oxygene.PERWAPI.SourceFile DocumentFile;

		public void OpenScope(int offset)
		{
			ScopeInfo scope = new ScopeInfo();
			scope.StartOffset = offset;
			if (CurrentScope != null) CurrentScope.ChildScopes.Add(scope);
			// Only the first scope opened becomes the root.
			if (RootScope == null) RootScope = scope;
			scope.Parent = CurrentScope;
			CurrentScope = scope;
		}
		public void CloseScope(int offset)
		{
			// Closing when no scope is open is ignored.
			if (CurrentScope != null) { 
				CurrentScope.EndOffset = offset;
				CurrentScope = CurrentScope.Parent;
			}
		}
		internal void ResolveSourceFile() {
			// Cached: once a file is found, later calls return immediately.
			if (DocumentFile != null) return;
			ResolveSourceFile(RootScope);
		}
		/// <summary>
		/// Depth-first search: this scope's own points first, then its children in order. The first
		/// non-null file wins.
		/// </summary>
		private void ResolveSourceFile(ScopeInfo scope) {
			if (scope == null) return;
			for(int i = 0; i < scope.SequencePoints.Count; i++) {
				SequencePointInfo point = (SequencePointInfo)scope.SequencePoints[i];
				if (point.DocumentFile != null) {
					DocumentFile = point.DocumentFile;
					return;
				}
			}
			for(int j = 0; j < scope.ChildScopes.Count; j++) {
				ResolveSourceFile((ScopeInfo)scope.ChildScopes[j]);
				if (DocumentFile != null) return;
			}
		}

		internal void ComputeBounds()
		{
			// -1 means no sequence point seen yet; with no points, both lines stay -1.
			StartLine = -1 ;
			EndLine = -1;
			ComputeBounds(RootScope);
		}

		private void ComputeBounds(ScopeInfo scope)
		{
			if (scope == null) return;

			for (int i = 0; i < scope.SequencePoints.Count; i++)
			{
				SequencePointInfo point = (SequencePointInfo)scope.SequencePoints[i];
				// Keeps the earliest start: a lower line, or the same line with a lower column.
				// For example, (10,5) followed by (10,3) gives 10,3.
				if ((StartLine == -1) ||
					(point.StartLine < StartLine) ||
					(point.StartLine == StartLine && point.StartColumn < StartColumn))
				{
					StartLine = point.StartLine;
					StartColumn = point.StartColumn;
				}

				// Keeps the latest end by the same line-then-column rule.
				if ((EndLine == -1) ||
					(point.EndLine > EndLine) ||
					(point.EndLine == EndLine && point.EndColumn > EndColumn))
				{
					EndLine = point.EndLine;
					EndColumn = point.EndColumn;
				}
			}

			for (int j = 0; j < scope.ChildScopes.Count; j++)
			{
				ComputeBounds((ScopeInfo)scope.ChildScopes[j]);
			}
		}

		public int CompareTo(object obj)
		{
			int result;

			// A missing namespace or name counts as equal, so ordering falls through to the
			// file-name comparison.
			if (this.ScopeNamespace == null || ((MethodSymbols)obj).ScopeNamespace == null || this.ScopeNamespace.Name() == null || ((MethodSymbols)obj).ScopeNamespace.Name() == null)
				result = 0;
			else
				result = this.ScopeNamespace.Name().CompareTo(((MethodSymbols)obj).ScopeNamespace.Name());
			
			// This resolves and caches DocumentFile on both methods; the result stays 0 when
			// either file is unknown.
			if (result == 0) {
				this.ResolveSourceFile();
				((MethodSymbols)obj).ResolveSourceFile();
				if (this.DocumentFile != null && ((MethodSymbols)obj).DocumentFile != null)
					result = this.DocumentFile.Name().CompareTo(((MethodSymbols)obj).DocumentFile.Name());
			}
			return result;
		}

		public int Token
		{
			get { return MethodToken; }
		}
		public string Name
		{
			get { return this.MethodName; }
		}
		public int NamespaceID
		{
			get { return NamespaceIndex; }
		}
	}

	public class ScopeInfo
	{
		public int StartOffset, EndOffset;
		internal ScopeInfo Parent = null;
		public ArrayList ChildScopes = new ArrayList();
		public ArrayList LocalVariables = new ArrayList();
		public ArrayList SequencePoints = new ArrayList();

		public void AddLocalVariable(string name, byte[] signature, int index, int endOffset)
		{
			var local = new LocalVariableInfo();
			local.Name = name;
			local.Signature = signature;
			local.Index = index;
			local.EndOffset = endOffset;
			LocalVariables.Add(local);
		}

		public void AddSequencePoint(int startColumn, int startLine, int endColumn, int endLine, BranoMex.Oxygene.PERWAPI.SourceFile file, int offset)
		{
			var point = new SequencePointInfo();
			point.EndColumn = endColumn;
			point.EndLine = endLine;
			point.DocumentFile = file;
			point.StartColumn = startColumn;
			point.StartLine = startLine;
			point.Offset = offset;
			SequencePoints.Add(point);
		}
	}

	public class LocalVariableInfo
	{
		public string Name;
		public byte[] Signature;
		public int Index, EndOffset;
	}

	public class SequencePointInfo
	{
		public int StartColumn, StartLine;
		public int EndColumn, EndLine;
		public int Offset;
		public BranoMex.Oxygene.PERWAPI.SourceFile DocumentFile;
	}

	public class SourceFileWrapper : Mono.CompilerServices.SymbolWriter.ISourceFile
	{
		private Mono.CompilerServices.SymbolWriter.SourceFileEntry entry;

		public SourceFileWrapper(Mono.CompilerServices.SymbolWriter.SourceFileEntry sourceFileEntry) { entry = sourceFileEntry; }

		public Mono.CompilerServices.SymbolWriter.SourceFileEntry Entry 
		{
            get { return entry; }
            set { entry = value; }
		}
            
	}
} // end namespace

namespace BranoMex.Oxygene.PERWAPI.MDB.Implementation
{
	public class MDBWriter : BranoMex.Oxygene.PERWAPI.PDB.PDBWriter
	{
		private Mono.CompilerServices.SymbolWriter.MonoSymbolWriter symbolWriter;
		public String OutputPath;
		private PEFile peFile;

		private DebugSymbols.MethodSymbols currentMethod;
		private BranoMex.Oxygene.PERWAPI.SourceFile currentSourceFile = null;
		public System.Collections.ArrayList Methods = new System.Collections.ArrayList();
		private System.Collections.ArrayList sourceFiles = new System.Collections.ArrayList();
		private System.Collections.ArrayList sourceFileWrappers = new System.Collections.ArrayList();

		public void Init(PEFile peFile, String fileName)
		{
			this.peFile = peFile;
			// Drops the last four characters, so "Foo.pdb" becomes "Foo"; a name shorter than four
			// characters throws ArgumentOutOfRangeException.
			symbolWriter = new Mono.CompilerServices.SymbolWriter.MonoSymbolWriter(fileName.Substring(0, fileName.Length-4));
			OutputPath = fileName;
		}

		public void OpenScope(int offset) 
		{
			if (currentMethod == null) throw new Exception("No method");
			currentMethod.OpenScope(offset);
		}

		public void CloseScope(int offset) 
		{
			if (currentMethod == null) throw new Exception("No method");
			currentMethod.CloseScope(offset);
		}

		public void BindLocal(string name, int index, uint token, int startOffset, int endOffset)
		{
		}

		public void BindVisLocal(string name, int index, byte[] signature, int startOffset, int endOffset)
		{
			// Locals and sequence points require both an open method and an open scope.
			if (currentMethod == null || currentMethod.CurrentScope == null) throw new Exception("No method/scope");
			currentMethod.CurrentScope.AddLocalVariable(name, signature, index, endOffset);
		}

		public BranoMex.Oxygene.PERWAPI.PDB.LocalVarSigType GetVarSigType()
		{
			return BranoMex.Oxygene.PERWAPI.PDB.LocalVarSigType.Signature;
		}

		public void AddSequencePoint(BranoMex.Oxygene.PERWAPI.SourceFile file, int offset, int line, int column, int endLine, int endColumn)
		{
			if (currentMethod == null || currentMethod.CurrentScope == null) throw new Exception("No method/scope");
			currentMethod.CurrentScope.AddSequencePoint(column, line, endColumn, endLine, file, offset);
		}
	
		public void OpenNamespace(String name, BranoMex.Oxygene.PERWAPI.SourceFile file, string[] usings)
		{
			symbolWriter.DefineNamespace(name, GetSourceFileWrapper(file).Entry, usings, 0);
		}

		public void CloseNamespace()
		{
			symbolWriter.CloseNamespace();
		}

		public void OpenMethod(int token, MethodDef method)
		{
			// Every opened method is kept in Methods for WritePDBFile, even after CloseMethod.
			currentMethod = new DebugSymbols.MethodSymbols();
			currentMethod.MethodToken = token;
			currentMethod.ScopeNamespace = method.GetNamespace();
			currentMethod.MethodName = method.MethodName;
			Methods.Add(currentMethod);
		}
	
		public void CloseMethod()
		{
			currentMethod = null;
		}

		public byte[] GetDebugInfo()
		{
			return new byte[] {};
		}

		public DebugSymbols.SourceFileWrapper GetSourceFileWrapper(BranoMex.Oxygene.PERWAPI.SourceFile file)
		{
			// OpenNamespace reads Entry on the result, so it needs a non-null file.
			if (file == null) {
				return null;
			}
			// sourceFiles and sourceFileWrappers are parallel lists, so one index serves both, and
			// each file is defined with the symbol writer only once.
			int index = sourceFiles.IndexOf(file);
			if (index == -1) {

				Mono.CompilerServices.SymbolWriter.SourceFileEntry entry = symbolWriter.DefineDocument(file.Name());
				sourceFiles.Add(file);
				DebugSymbols.SourceFileWrapper wrapper = new DebugSymbols.SourceFileWrapper(entry);
				sourceFileWrappers.Add(wrapper);
				return wrapper;
			}
			return (DebugSymbols.SourceFileWrapper)sourceFileWrappers[index];
		}

		private void WriteMethod(DebugSymbols.MethodSymbols method)
		{
			method.ComputeBounds();
			// Relies on currentSourceFile as set by the WritePDBFile loop, so this must only run
			// from inside that loop.
			symbolWriter.OpenMethod(GetSourceFileWrapper(currentSourceFile), method, method.StartLine, method.StartColumn, method.EndLine, method.EndColumn);
			if (method.RootScope != null) WriteScope(method.RootScope);
			symbolWriter.CloseMethod();
		}

		private void WriteScope(DebugSymbols.ScopeInfo scope)
		{
			if (scope == null) return;

			// Scopes nest in the output. Locals and points are written before child scopes, and
			// the scope closes last with its end offset.
			symbolWriter.OpenScope(scope.StartOffset);
			for (int k = 0; k < scope.LocalVariables.Count; k++)
			{
				DebugSymbols.LocalVariableInfo local = (DebugSymbols.LocalVariableInfo)scope.LocalVariables[k];
				symbolWriter.DefineLocalVariable(local.Index, local.Name);
			}
			for (int i = 0; i < scope.SequencePoints.Count; i++)
			{
				DebugSymbols.SequencePointInfo point = (DebugSymbols.SequencePointInfo)scope.SequencePoints[i];
				symbolWriter.MarkSequencePoint(point.Offset, point.StartLine, point.StartColumn);
			}
			for (int j = 0; j < scope.ChildScopes.Count; j++)
			{
				WriteScope((DebugSymbols.ScopeInfo)scope.ChildScopes[j]);	
			}
			symbolWriter.CloseScope(scope.EndOffset);
		}

		public void WritePDBFile()
		{
			// Sorting by namespace name, then document file name, makes methods sharing both
			// adjacent, so each namespace block below is defined once per run.
			Methods.Sort();

			BranoMex.Oxygene.PERWAPI.Namespace currentNamespace = null;
			int namespaceIndex = 0;

			for (int i = 0; i < Methods.Count; i++)
			{
				DebugSymbols.MethodSymbols method = (DebugSymbols.MethodSymbols)Methods[i];
				method.ResolveSourceFile();
				// Reference comparison: a change in either namespace or document file closes the
				// previous block and opens a new one.
				if (currentNamespace != method.ScopeNamespace || currentSourceFile != method.DocumentFile)
				{
					// Only a block that was actually defined (both values non-null) is closed.
					if (currentNamespace != null && currentSourceFile != null) symbolWriter.CloseNamespace();
					currentNamespace = method.ScopeNamespace;
					currentSourceFile = method.DocumentFile;
					// Methods lacking a namespace or document file get index 0.
					namespaceIndex = 0;
					if (currentNamespace != null && currentSourceFile != null) {
						namespaceIndex = symbolWriter.DefineNamespace(currentNamespace.Name(), GetSourceFileWrapper(currentSourceFile).Entry, currentNamespace.UsingList(), 0);
					} 
				}
				method.NamespaceIndex = namespaceIndex;
				// Methods whose source file could not be resolved are not written.
				if (currentSourceFile != null) WriteMethod(method);
			}

			if (currentNamespace != null && currentSourceFile != null) symbolWriter.CloseNamespace();
			symbolWriter.WriteSymbolFile(this.peFile.GetModuleGuid());
		}
	}
} // end namespace
