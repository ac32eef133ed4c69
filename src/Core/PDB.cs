/*
 * Declares the interface through which a debug-symbol writer receives a module's namespaces,
 * methods, scopes, locals and sequence points. It also declares a reader interface that looks
 * methods up by token, and an enum naming the two ways a local's type can be given.
 */
using System;

namespace BranoMex.Oxygene.PERWAPI.PDB
{
	public interface PDBWriter
	{
		void Init(PEFile peFile, String fileName);
		void OpenScope(int offset);
		void CloseScope(int offset);
		void BindLocal(string name, int index, uint token, int startOffset, int endOffset);
		void BindVisLocal(string name, int index, byte[] signature, int startOffset, int endOffset);
		/// <summary>
		/// The two values match the two binding calls: BindVisLocal takes a signature, and
		/// BindLocal takes a token.
		/// </summary>
		LocalVarSigType GetVarSigType();
		void AddSequencePoint(SourceFile file, int offset, int line, int column, int endLine, int endColumn);
		void OpenNamespace(String name, SourceFile file, string[] usings);
		void CloseNamespace();
		void OpenMethod(int token, MethodDef method);
		void CloseMethod();
		byte[] GetDebugInfo();
		void WritePDBFile();
	}

	public enum LocalVarSigType
	{
		Signature,
		Token
	}

	public interface PDBReader
	{
		void Init(String fileName);
		Method GetMethod(int token);
	}

	public class Method
	{
	}
}
