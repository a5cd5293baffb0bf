/*
 * Checks the two debug-id formats: a PDB's id as read by PDBFile, a PE image's id as read by
 * PEFile, and that each reader throws on the other's file.
 */
using System;
using System.IO;
using System.Reflection.PortableExecutable;
using PdbLibrary;
using Xunit;

namespace SendPdbsDotNet.Tests
{
    public class DebugIdTests
    {
        // Made with llvm-pdbutil yaml2pdb: BlockSize 512, Age 7, Guid {12345678-9ABC-DEF0-1122-334455667788}.
        static string Pdb = Path.Combine(Exe.Bin, "data", "test.pdb");
        static string Dll = Path.Combine(Exe.Bin, "SendPdbsDotNet.Tests.dll");

        [Fact]
        public void PdbIdIsGuidAndAge()
        {
            // The id is the GUID's hex digits without dashes, followed by the Age, so Age 7
            // supplies the final 7.
            Assert.Equal("123456789ABCDEF011223344556677887", new PDBFile(Pdb).guid.Value());
        }

        [Fact]
        public void PeIdIsTimeStampAndImageSize()
        {
            using (var reader = new PEReader(File.OpenRead(Dll)))
            {
                var headers = reader.PEHeaders;
                // The timestamp gives eight zero-padded hex digits and the size is unpadded, so
                // 0x1A2B and 0x6000 would give 00001A2B6000.
                string expected = headers.CoffHeader.TimeDateStamp.ToString("X8") + headers.PEHeader.SizeOfImage.ToString("X");
                Assert.Equal(expected, new PEFile(Dll).guid());
            }
        }

        [Fact]
        public void ReadersThrowOnOtherFormats()
        {
            Assert.ThrowsAny<Exception>(() => new PDBFile(Dll));
            Assert.ThrowsAny<Exception>(() => new PEFile(Pdb));
        }
    }
}
