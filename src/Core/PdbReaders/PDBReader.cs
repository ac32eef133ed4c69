/*
 * Subclasses the PERWAPI PDB reader, but construction throws, so Init and GetMethod can never run
 * on a real instance.
 */
using System;
using BranoMex.Oxygene.PERWAPI;

namespace PdbReaders
{
	public class PdbReaderAdapter : BranoMex.Oxygene.PERWAPI.PDB.PDBReader
	{
		public PdbReaderAdapter() { throw new Exception("Not supported"); }

		public void Init(String fileName) { throw new Exception("Not supported"); }

		public BranoMex.Oxygene.PERWAPI.PDB.Method GetMethod(int token) { throw new Exception("Not supported"); }
	}
}
