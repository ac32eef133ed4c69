/*
 * Round-trips MDBWriter output through MonoSymbolFile. Each file-writing test gives Init a fresh
 * temp path, emits methods, scopes, locals or namespaces, reads the file back, and checks tokens,
 * source files, line tables, namespaces and blocks. Two tests write no file: calls made before any
 * method is open must throw, and the PDB reader adapter's constructor must throw "Not supported".
 */
using System;
using System.IO;
using System.Linq;
using BranoMex.Oxygene.PERWAPI;
using BranoMex.Oxygene.PERWAPI.MDB.Implementation;
using BranoMex.Oxygene.PERWAPI.PDB;
using Mono.CompilerServices.SymbolWriter;
using Xunit;

public class MDBWriterTests
{
	[Fact]
	public void WritesMethodsOfEachNamespaceAndSourceFile()
	{
		// A new GUID per run keeps the test files apart. ReadSymbolFile later opens the same path
		// that Init received.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll.mdb");
		PEFile peFile = new PEFile();
		SourceFile zeta = new SourceFile("zeta.pas"), alpha = new SourceFile("alpha.pas");
		PDBWriter writer = new MDBWriter();
		writer.Init(peFile, path);
		writer.OpenMethod(0x06000001, new MethodDef("Run", new Namespace("Zeta", new string[] { "System" })));
		writer.OpenScope(0);
		writer.AddSequencePoint(zeta, 0, 10, 1, 10, 9);
		writer.OpenScope(2);
		writer.AddSequencePoint(zeta, 2, 11, 3, 11, 9);
		writer.CloseScope(6);
		// Offset 8 lies after the inner scope closed at 6, so the line table should read offsets
		// 0, 2, 8 with rows 10, 11, 12.
		writer.AddSequencePoint(zeta, 8, 12, 1, 12, 5);
		writer.CloseScope(10);
		writer.CloseMethod();
		writer.OpenMethod(0x06000002, new MethodDef("Main", new Namespace("Alpha", new string[] { "System.IO" })));
		writer.OpenScope(0);
		writer.AddSequencePoint(alpha, 0, 5, 1, 5, 9);
		writer.CloseScope(4);
		writer.CloseMethod();
		writer.OpenMethod(0x06000003, new MethodDef("Log", null));
		writer.OpenScope(0);
		// A third document, first seen only after two others were defined.
		writer.AddSequencePoint(new SourceFile("beta.pas"), 0, 7, 1, 7, 9);
		writer.CloseScope(4);
		writer.CloseMethod();
		writer.WritePDBFile();

		MonoSymbolFile file = MonoSymbolFile.ReadSymbolFile(path);
		// The GUID generated by PEFile must be the one the file carries.
		Assert.Equal(peFile.GetModuleGuid(), file.Guid);
		var run = file.GetMethodByToken(0x06000001);
		Assert.Equal("zeta.pas", run.CompileUnit.SourceFile.FileName);
		Assert.Equal(new[] { 0, 2, 8 }, run.GetLineNumberTable().LineNumbers.Select(p => p.Offset));
		Assert.Equal(new[] { 10, 11, 12 }, run.GetLineNumberTable().LineNumbers.Select(p => p.Row));
		// Single fails if Alpha also landed in zeta.pas's compile unit.
		Assert.Equal("Zeta", run.CompileUnit.Namespaces.Single().Name);
		Assert.Equal(new[] { "System" }, run.CompileUnit.Namespaces.Single().UsingClauses);
		var main = file.GetMethodByToken(0x06000002);
		Assert.Equal("alpha.pas", main.CompileUnit.SourceFile.FileName);
		Assert.Equal(5, main.GetLineNumberTable().LineNumbers.Single().Row);
		Assert.Equal("Alpha", main.CompileUnit.Namespaces.Single().Name);
		Assert.Equal(new[] { "System.IO" }, main.CompileUnit.Namespaces.Single().UsingClauses);
		// A method in no namespace gets none, not the namespace of the method before it.
		Assert.Equal(0, file.GetMethodByToken(0x06000003).NamespaceID);
	}

	[Fact]
	public void WritesLocalsInTheirScopesBlock()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll.mdb");
		PDBWriter writer = new MDBWriter();
		writer.Init(new PEFile(), path);
		writer.OpenMethod(0x06000001, new MethodDef("Run", null));
		writer.OpenScope(0);
		writer.AddSequencePoint(new SourceFile("a.pas"), 0, 1, 1, 1, 9);
		writer.OpenScope(2);
		// Binds count at index 1 over offsets 2 to 6, the span of the inner scope opened at 2.
		writer.BindVisLocal("count", 1, new byte[] { 8 }, 2, 6);
		writer.CloseScope(6);
		writer.CloseScope(10);
		writer.CloseMethod();
		writer.WritePDBFile();

		var run = MonoSymbolFile.ReadSymbolFile(path).GetMethodByToken(0x06000001);
		var local = run.GetLocals().Single();
		Assert.Equal("count", local.Name);
		Assert.Equal(1, local.Index);
		// A block is read back with its index from 0, a local with its block's index from 1.
		Assert.Equal(run.GetCodeBlocks().Single(b => b.StartOffset == 2).Index + 1, local.BlockIndex);
	}

	[Fact]
	public void OpenNamespaceDefinesItForItsSourceFile()
	{
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll.mdb");
		PDBWriter writer = new MDBWriter();
		writer.Init(new PEFile(), path);
		// No method is opened here, so the namespace alone must create the compile unit.
		writer.OpenNamespace("Shapes", new SourceFile("shapes.pas"), new string[] { "System" });
		writer.CloseNamespace();
		writer.WritePDBFile();

		// One source file gives exactly one compile unit.
		var unit = MonoSymbolFile.ReadSymbolFile(path).CompileUnits.Single();
		Assert.Equal("shapes.pas", unit.SourceFile.FileName);
		Assert.Equal("Shapes", unit.Namespaces.Single().Name);
		Assert.Equal(new[] { "System" }, unit.Namespaces.Single().UsingClauses);
	}

	[Fact]
	public void RefusesScopesPointsAndLocalsWithNoOpenMethod()
	{
		PDBWriter writer = new MDBWriter();
		// Assert.Throws needs exactly Exception here, not a subtype.
		Assert.Throws<Exception>(() => writer.OpenScope(0));
		Assert.Throws<Exception>(() => writer.AddSequencePoint(new SourceFile("a.pas"), 0, 1, 1, 1, 2));
		Assert.Throws<Exception>(() => writer.BindVisLocal("i", 0, new byte[0], 0, 4));
	}

	[Fact]
	public void PdbReaderIsNotSupported()
	{
		// The message is matched exactly.
		Assert.Equal("Not supported", Assert.Throws<Exception>(() => new PdbReaders.PdbReaderAdapter()).Message);
	}
}
