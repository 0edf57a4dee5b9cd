/*
 * Tests Extracter end to end against a throwaway client folder under the temp directory. The
 * constructor writes ani and ini files that name paths, plus two WDF packages keyed by name
 * hashes. Each test runs Extract into Target and compares what Written lists. Dispose resets the
 * static Cancel and Percentage and deletes the folder, so no test leaves state behind for the next
 * one.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace WDFExtracter.Tests
{
    //One class: Extracter keeps its state in static fields, so these tests must not run in parallel.
    public class ExtracterTests : IDisposable
    {
        //WDF name hashes of the lower-cased names, from an independent implementation
        const uint A = 0x14005ce8, Btn = 0x78a76a9b, Mesh = 0xa8dace56, Wall = 0x1ecb9035, Outside = 0x1e47f2ad, Unlisted = 0x45680141;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own fresh, empty
        /// folder.
        /// </summary>
        readonly string Root = Path.Combine(Path.GetTempPath(), "wdf-" + Guid.NewGuid().ToString("N"));
        readonly string Client, Target;

        public ExtracterTests()
        {
            Client = Path.Combine(Root, "client");
            Target = Path.Combine(Root, "out");
            Directory.CreateDirectory(Path.Combine(Client, "ani"));
            Directory.CreateDirectory(Path.Combine(Client, "ini"));
            // Btn.dds has mixed case and keeps it on disk, and ../outside.dds resolves to a path
            // above Target.
            File.WriteAllText(Path.Combine(Client, "ani", "common.ani"),
                "[Common]\r\nFrameAmount=3\r\nFrame0=data/interface/a.dds\r\nFrame1=data/Interface/Btn.dds\r\nFrame2=../outside.dds\r\n");
            // The blank line and the line with no '=' must be passed over without stopping the
            // read of the wall.dds line after them.
            File.WriteAllText(Path.Combine(Client, "ini", "3dobj.ini"), "1=c3/mesh/1.c3\r\n\r\nno name here\r\n2=c3/texture/wall.dds\r\n");
            // No expected result contains UNL, so names listed only in this ini are not expected
            // to be extracted.
            File.WriteAllText(Path.Combine(Client, "ini", "other.ini"), "1=data/unlisted.dds\r\n");
            //the entry that leads outside Target comes first, so that the files after it must still be written
            WriteWdf(Path.Combine(Client, "data.wdf"), Tuple.Create(Outside, "OUT"), Tuple.Create(A, "A"), Tuple.Create(Btn, "BTN"), Tuple.Create(Unlisted, "UNL"));
            WriteWdf(Path.Combine(Client, "c3.wdf"), Tuple.Create(Mesh, "MESH"), Tuple.Create(Wall, "WALL"));
        }

        public void Dispose()
        {
            // Both are static, so leaving them set would cancel or report into every later test.
            Extracter.Cancel = false;
            Extracter.Percentage = null;
            Directory.Delete(Root, true);
        }

        //header: identifier, count, offset of the index; then the files' bytes; then the index
        static void WriteWdf(string FilePath, params Tuple<uint, string>[] Files)
        {
            using (BinaryWriter Writer = new BinaryWriter(File.Create(FilePath)))
            {
                // The header is three 4-byte ints, so the first file's bytes start at offset 12.
                int Offset = 12;
                // For data.wdf the contents OUT, A, BTN and UNL take 3+1+3+3 = 10 bytes, so the
                // index starts at 22.
                int Index = Offset + Files.Sum(f => f.Item2.Length);
                Writer.Write(0x57444650);
                Writer.Write(Files.Length);
                Writer.Write(Index);
                // ASCII gives one byte per character, so each string's Length is its byte count.
                foreach (Tuple<uint, string> f in Files) Writer.Write(Encoding.ASCII.GetBytes(f.Item2));
                foreach (Tuple<uint, string> f in Files)
                {
                    // Each index record is 16 bytes: the hash, the offset, the size and a trailing
                    // zero int.
                    Writer.Write(f.Item1);
                    Writer.Write(Offset);
                    Writer.Write(f.Item2.Length);
                    Writer.Write(0);
                    // The running offset puts OUT at 12, A at 15, BTN at 16 and UNL at 19 in
                    // data.wdf.
                    Offset += f.Item2.Length;
                }
            }
        }

        //every file under Target, relative and with '/', with its text
        string[] Written()
        {
            // Nothing may be created at all, for example after a cancel.
            if (!Directory.Exists(Target)) return new string[0];
            // An ordinal sort puts 'I' before 'i', so data/Interface entries come before
            // data/interface ones.
            return Directory.GetFiles(Target, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => f.Substring(Target.Length + 1).Replace(Path.DirectorySeparatorChar, '/') + "=" + File.ReadAllText(f)).ToArray();
        }

        [Fact]
        public void WdfModeNamesFilesFromAniAndTheFive3DIniFiles()
        {
            Extracter.Extract(Target, Path.Combine(Client, "data.wdf"), false, ExtractMode.WDF);
            // Each file is written under the name as spelled in the ani file, not under a
            // lower-cased name.
            Assert.Equal(new[] { "data/Interface/Btn.dds=BTN", "data/interface/a.dds=A" }, Written());

            //a second package in the same process: the ani and ini files were closed
            Extracter.Extract(Target, Path.Combine(Client, "c3.wdf"), false, ExtractMode.WDF);
            Assert.Equal(new[] { "c3/mesh/1.c3=MESH", "c3/texture/wall.dds=WALL", "data/Interface/Btn.dds=BTN", "data/interface/a.dds=A" }, Written());
        }

        [Fact]
        public void AniModeReadsDataWdfAboveTheAniFile()
        {
            Extracter.Extract(Target, Path.Combine(Client, "ani", "common.ani"), false, ExtractMode.ANI);
            Assert.Equal(new[] { "data/Interface/Btn.dds=BTN", "data/interface/a.dds=A" }, Written());
        }

        [Fact]
        public void IniModeReadsC3WdfAndReadsPastLinesWithoutAName()
        {
            Extracter.Extract(Target, Path.Combine(Client, "ini", "3dobj.ini"), false, ExtractMode.INI);
            Assert.Equal(new[] { "c3/mesh/1.c3=MESH", "c3/texture/wall.dds=WALL" }, Written());
        }

        [Fact]
        public void OverwriteKeepsOrReplacesAFileAlreadyThere()
        {
            // A file already at the path of the first ini name, holding other text.
            Directory.CreateDirectory(Path.Combine(Target, "c3", "mesh"));
            File.WriteAllText(Path.Combine(Target, "c3", "mesh", "1.c3"), "OLD");
            string Ini = Path.Combine(Client, "ini", "3dobj.ini");

            // Without overwrite, the existing file keeps OLD, while wall.dds is still written.
            Extracter.Extract(Target, Ini, false, ExtractMode.INI);
            Assert.Equal(new[] { "c3/mesh/1.c3=OLD", "c3/texture/wall.dds=WALL" }, Written());

            Extracter.Extract(Target, Ini, true, ExtractMode.INI);
            Assert.Equal(new[] { "c3/mesh/1.c3=MESH", "c3/texture/wall.dds=WALL" }, Written());
        }

        [Fact]
        public void NameLeadingOutsideTargetIsSkipped()
        {
            Extracter.Extract(Target, Path.Combine(Client, "ani", "common.ani"), false, ExtractMode.ANI);
            // ../outside.dds from Target would land in Root, and searching all of Root confirms it
            // is written nowhere.
            Assert.Empty(Directory.GetFiles(Root, "outside.dds", SearchOption.AllDirectories));
            // Entries after the skipped one are still extracted.
            Assert.True(File.Exists(Path.Combine(Target, "data", "Interface", "Btn.dds")));
        }

        [Fact]
        public void ProgressAndCurrentFileReportTheLastFileWritten()
        {
            // A ProgressBar has to be attached so the reported progress can be read back.
            Extracter.Percentage = new ProgressBar();
            Extracter.Extract(Target, Path.Combine(Client, "data.wdf"), false, ExtractMode.WDF);
            //five names (three Frame lines, two in 3dobj.ini); Btn.dds is reported with Progress 2
            Assert.Equal(40, Extracter.Percentage.Value);
            // CurrentFile holds the lower-cased name, although the file on disk is Btn.dds.
            Assert.Equal("data/interface/btn.dds", Extracter.CurrentFile);
        }

        [Fact]
        public void CancelStopsTheExtraction()
        {
            // The flag is set before Extract starts, so nothing is expected under Target.
            Extracter.Cancel = true;
            Extracter.Extract(Target, Path.Combine(Client, "data.wdf"), false, ExtractMode.WDF);
            Assert.Empty(Written());
        }
    }
}
