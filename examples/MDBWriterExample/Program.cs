// Plays the part of the PE writer that drives MDBWriter while it emits a module's methods.
using System;
using BranoMex.Oxygene.PERWAPI;
using BranoMex.Oxygene.PERWAPI.MDB.Implementation;
using BranoMex.Oxygene.PERWAPI.PDB;

class Program
{
	static void Main(string[] args)
	{
		SourceFile program = new SourceFile("Program.pas"), shapes = new SourceFile("Shapes.pas");
		Namespace app = new Namespace("App", new string[] { "System" });
		Namespace geometry = new Namespace("Geometry", new string[] { "System", "System.Math" });
		PDBWriter writer = new MDBWriter();
		// args[0] is the output path, so running with no arguments throws before anything is
		// written.
		writer.Init(new PEFile(), args[0]);

		// App.Main: a loop whose counter lives in a nested scope.
		writer.OpenMethod(0x06000001, new MethodDef("Main", app));
		// OpenMethod must come first: the writer throws on scopes, points and locals while no
		// method is open.
		writer.OpenScope(0);
		writer.AddSequencePoint(program, 0, 5, 3, 5, 20);
		// The nested scope 6..20 lies inside the outer 0..22, and i is bound to exactly its range.
		writer.OpenScope(6);
		writer.BindVisLocal("i", 0, new byte[] { 0x08 }, 6, 20);
		writer.AddSequencePoint(program, 6, 6, 5, 6, 30);
		writer.CloseScope(20);
		writer.AddSequencePoint(program, 20, 8, 3, 8, 10);
		writer.CloseScope(22);
		writer.CloseMethod();

		// Area and Scale, in namespace Geometry of another source file.
		writer.OpenMethod(0x06000002, new MethodDef("Area", geometry));
		writer.OpenScope(0);
		writer.AddSequencePoint(shapes, 0, 12, 3, 12, 28);
		writer.CloseScope(12);
		writer.CloseMethod();
		writer.OpenMethod(0x06000003, new MethodDef("Scale", geometry));
		writer.OpenScope(0);
		writer.BindVisLocal("factor", 0, new byte[] { 0x0D }, 0, 16);
		writer.AddSequencePoint(shapes, 0, 16, 3, 16, 24);
		writer.AddSequencePoint(shapes, 8, 17, 3, 17, 15);
		writer.CloseScope(16);
		writer.CloseMethod();

		writer.WritePDBFile();
		Console.WriteLine("Wrote " + args[0]);
	}
}
