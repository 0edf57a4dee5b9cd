/*
 * Unpacks files from a WDF archive by matching each index entry's ID against hashes of path
 * strings read from text files. Extract picks the archive and the name sources by mode, calls
 * PrepareHashList to fill _HashList, reads the header and index into _FileDataStore, then writes
 * each entry whose ID has a known name under the target folder. CalculateStringHash has to produce
 * the same ID the archive stores for a path, or that entry is skipped. All state is static, so
 * calls share ConquerFolder, both dictionaries, the progress bar, CurrentFile and the Cancel flag.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WDFExtracter
{
    /// <summary>
    /// WDF extracts the given archive using names from the ani folder and listed ini files; ANI and
    /// INI take names from the given file and read data.wdf or c3.wdf next to it.
    /// </summary>
    public enum ExtractMode
    {
        WDF,
        ANI,
        INI
    }
    public class Extracter
    {
        /// <summary>
        /// Set by Extract and keeps a trailing separator: in WDF mode the archive's own folder,
        /// otherwise the folder above the given file's folder, so "C:\g\ani\x.ani" gives "C:\g\".
        /// </summary>
        static string ConquerFolder = string.Empty;
        static Dictionary<uint, FileData> _FileDataStore;
        /// <summary>
        /// Maps a path hash to its path text; when two strings share a hash, the first one read is
        /// kept.
        /// </summary>
        static Dictionary<uint, string> _HashList;
        public static ProgressBar Percentage;
        public static string CurrentFile = string.Empty;
        /// <summary>
        /// Checked before each index entry and each extracted file; setting it stops Extract at
        /// that point, leaving files already written in place.
        /// </summary>
        public static bool Cancel = false;

        //prepares all string representations of the packed file paths
        static void PrepareHashList(string Path, ExtractMode Mode)
        {
            // Rebuilt on every call, so names from an earlier run don't carry into the next.
            _HashList = new Dictionary<uint, string>();
            // An empty Path means WDF mode, which gathers names from every file in the ani folder
            // plus five named ini files; otherwise only the given file is read.
            if (Path == string.Empty)
            {
                foreach (string FilePath in Directory.GetFiles(Extracter.ConquerFolder + System.IO.Path.DirectorySeparatorChar + "ani"))
                {
                    FileStream fstream = new FileStream(FilePath, FileMode.Open);
                    TextReader reader = new StreamReader(fstream);
                    string line = string.Empty;
                    string link = string.Empty;
                    uint hash = 0;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // FrameAmount also starts with "Frame" and holds no path, so it is
                        // excluded. Only the text between the first and second '=' is kept, so
                        // "Frame0=a/b.dds" yields "a/b.dds".
                        if (line.StartsWith("Frame") && !line.StartsWith("FrameAmount"))
                        {

                            string[] Val = line.Split('=');
                            if (Val.Length >= 2)
                            {
                                link = Val[1];
                                hash = CalculateStringHash(link);
                                if (!_HashList.ContainsKey(hash))
                                {
                                    _HashList.Add(hash, link);
                                }
                            }
                        }
                    }
                    fstream.Close();
                    fstream.Dispose();
                }

                //Parse Other Files and Folders
                foreach (string FilePath in Directory.GetFiles(Extracter.ConquerFolder + System.IO.Path.DirectorySeparatorChar + "ini"))
                {
                    // Only these ini files are parsed; their lines need no prefix, any line with
                    // an '=' counts.
                    if (FilePath.EndsWith("3DEffectObj.ini") || FilePath.EndsWith("3dmotion.ini") || FilePath.EndsWith("3dobj.ini") ||
                    FilePath.EndsWith("3dtexture.ini") || FilePath.EndsWith("WeaponMotion.ini"))
                    {
                        FileStream fstream = new FileStream(FilePath, FileMode.Open);
                        TextReader reader = new StreamReader(fstream);
                        string line = string.Empty;
                        string link = string.Empty;
                        uint hash = 0;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line == string.Empty) continue;
                            string[] Val = line.Split('=');
                            if (Val.Length >= 2)
                            {
                                link = Val[1];
                                hash = CalculateStringHash(link);
                                if (!_HashList.ContainsKey(hash))
                                {
                                    _HashList.Add(hash, link);
                                }
                            }
                        }
                        fstream.Close();
                        fstream.Dispose();
                    }
                }
                return;
            }
            FileStream stream = new FileStream(Path, FileMode.Open);
            TextReader txtReader = new StreamReader(stream);
            string str = string.Empty;
            string strLink = string.Empty;
            uint linkHash = 0;
            while ((str = txtReader.ReadLine()) != null)
            {
                // No prefix filter here either: every line containing '=' adds its second field.
                string[] Val = str.Split('=');
                if (Val.Length >= 2)
                {
                    strLink = Val[1];
                    linkHash = CalculateStringHash(strLink);
                    if (!_HashList.ContainsKey(linkHash))
                    {
                        _HashList.Add(linkHash, strLink);
                    }
                }
            }
            stream.Close();
            stream.Dispose();
        }

        /// <summary>
        /// Unpacks the value at specified location.
        /// </summary>
        /// <param name="Target">The directory to store all extracted files</param>
        /// <param name="Path">The file to extract</param>
        /// <param name="Overwrite">Overwrite a file if it exists</param>
        /// <param name="Mode">Specify what type of file you are extracting</param>
        public static void Extract(string Target, string Path, bool Overwrite, ExtractMode Mode)
        {
            string[] Value = Path.Split(System.IO.Path.DirectorySeparatorChar);
            FileStream fstream = null;
            // The ConquerFolder example above follows from removing the last name, or the last two
            // names and the separator between them.
            if (Mode == ExtractMode.WDF) ConquerFolder = Path.Remove(Path.Length - Value[Value.Length - 1].Length);
            else ConquerFolder = Path.Remove(Path.Length - Value[Value.Length - 1].Length - Value[Value.Length - 2].Length - 1);
            try
            {
                // The name list must be built before extraction, since only IDs found in it are
                // written.
                if (Mode == ExtractMode.WDF) { fstream = new FileStream(Path, FileMode.Open); PrepareHashList(string.Empty, Mode); }
                else if (Mode == ExtractMode.ANI) { fstream = new FileStream(ConquerFolder + System.IO.Path.DirectorySeparatorChar + "data.wdf", FileMode.Open); PrepareHashList(Path, Mode); }
                else if (Mode == ExtractMode.INI) { fstream = new FileStream(ConquerFolder + System.IO.Path.DirectorySeparatorChar + "c3.wdf", FileMode.Open); PrepareHashList(Path, Mode); }
                BinaryReader br = new BinaryReader(fstream);
                //File Header
                FileHeader fh = new FileHeader();
                // The header is three little-endian Int32 values; DataStore is the byte offset
                // where the index starts.
                fh.Identifier = br.ReadInt32();
                fh.Count = br.ReadInt32();
                fh.DataStore = br.ReadInt32();

                // Count presizes the dictionary; a repeated UniqueID makes Add throw, which ends
                // the call through the finally block.
                _FileDataStore = new Dictionary<uint, FileData>(fh.Count);

                br.BaseStream.Seek(fh.DataStore, SeekOrigin.Begin);
                for (int i = 0; i < fh.Count; i++)
                {
                    if (Cancel) break;
                    FileData fd = new FileData();
                    // Each index entry is 16 bytes: hash ID, data offset, byte size and a fourth
                    // Int32.
                    fd.UniqueID = br.ReadUInt32();
                    fd.Offset = br.ReadInt32();
                    fd.Size = br.ReadInt32();
                    fd.Unknown = br.ReadInt32();
                    _FileDataStore.Add(fd.UniqueID, fd);
                }
                //Extract
                double Progress = 1;
                foreach (FileData fd in _FileDataStore.Values)
                {
                    if (Cancel) break;
                    byte[] Filedata = new byte[fd.Size];
                    br.BaseStream.Seek(fd.Offset, SeekOrigin.Begin);
                    br.Read(Filedata, 0, fd.Size);
                    // Entries whose ID matches no gathered name are read but not written.
                    if (_HashList.ContainsKey(fd.UniqueID))
                    {
                        if (Percentage != null)
                        {
                            // Progress starts at 1 and grows only when a file is written, so with
                            // 50 names the bar shows 2% before any write and 22% after ten writes.
                            double perc = Progress / _HashList.Values.Count;
                            Percentage.Value = (int)(perc * 100d);
                        }
                        string szPath = _HashList[fd.UniqueID];
                        // Names that resolve outside Target, such as "../x", are skipped.
                        if (!IsInsideTarget(Target, szPath)) continue;
                        string[] szHashPath = szPath.Split('/');
                        // Strips the last '/'-separated name, so "data/map/a.dds" gives the folder
                        // "data/map/" to create first.
                        string szFolder = szPath.Remove(szPath.Length - szHashPath[szHashPath.Length - 1].Length);
                        if (!Directory.Exists(Target + System.IO.Path.DirectorySeparatorChar + szFolder))
                        {
                            Directory.CreateDirectory(Target + System.IO.Path.DirectorySeparatorChar + szFolder);
                        }
                        //Write Data
                        FileStream fs = null;
                        // With Overwrite on, FileMode.Create truncates any existing file.
                        if (Overwrite)
                        {
                            fs = new FileStream(Target + System.IO.Path.DirectorySeparatorChar + _HashList[fd.UniqueID], FileMode.Create);
                        }
                        else
                        {
                            try
                            {
                                fs = new FileStream(Target + System.IO.Path.DirectorySeparatorChar + _HashList[fd.UniqueID], FileMode.CreateNew);
                            }
                            catch (IOException)
                            {
                                // With Overwrite off, CreateNew throws IOException when the file
                                // exists; the entry is skipped and Progress does not advance.
                                continue;
                            }
                        }
                        BinaryWriter bw = new BinaryWriter(fs);
                        CurrentFile = szPath.ToLower();
                        bw.Write(Filedata);
                        bw.Flush();
                        bw.Close();
                        Progress++;
                    }
                }
            }
            finally
            {
                // Runs when the loops finish, when Cancel stops them, and when an exception is
                // thrown, so the archive stream is closed in each case.
                if (fstream != null)
                {
                    fstream.Close();
                    fstream.Dispose();
                }
            }
        }

        static bool IsInsideTarget(string Target, string RelativePath)
        {
            // Both paths pass through GetFullPath so ".." segments are resolved before the prefix
            // test, and the trailing separator keeps "C:\out2\x" from matching "C:\out"; the test
            // ignores case.
            string baseFull = System.IO.Path.GetFullPath(Target + System.IO.Path.DirectorySeparatorChar);
            string full = System.IO.Path.GetFullPath(Target + System.IO.Path.DirectorySeparatorChar + RelativePath);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        static uint CalculateStringHash(string filename)
        {
            uint lHash = 0xF4FA8928, eax = 0, edi = 0x37A8470E, esi = 0, ebp = 0x7758B42B;
            uint[] Buffer = new uint[70];
            // Lowercasing makes the hash independent of case, so "Data/A.dds" and "data/a.dds"
            // give the same ID.
            byte[] FN = Encoding.ASCII.GetBytes(filename.ToLower());
            // Zero-pads to a multiple of four bytes: a 5-byte name becomes 8 bytes, a 4-byte name
            // stays 4.
            byte[] Temp = new byte[FN.Length + ((FN.Length % 4 == 0) ? 0 : (4 - (FN.Length % 4)))];
            FN.CopyTo(Temp, 0);
            BinaryReader bin = new BinaryReader(new MemoryStream(Temp, false));
            int iBufferSize = 0;
            // BinaryReader reads the bytes as little-endian 32-bit words; the 70-word buffer holds
            // 68 name words, 272 bytes, plus the two fixed words.
            for (; iBufferSize < Temp.Length / 4; iBufferSize++)
            {
                Buffer[iBufferSize] = (uint)bin.ReadInt32();
            }
            Buffer[iBufferSize++] = 0x9BE74448;
            Buffer[iBufferSize++] = 0x66F42C48;
            // One round per word: "abcde" gives two name words plus two fixed words, four rounds.
            // Each round rotates lHash left one bit, mixes the word into edi and ebp, and updates
            // both.
            for (int i = 0; i < iBufferSize; i++)
            {
                eax = 0x267B0B11;
                lHash = (lHash << 1) | (lHash >> 31);
                eax = eax ^ lHash;
                esi = Buffer[i];
                edi ^= esi;
                ebp ^= esi;
                // The sum is masked, multiplied by edi as a 64-bit product, and the high and low
                // halves are added back into 32 bits, with a carry adding one.
                ulong temp = (ulong)eax + ebp;
                temp |= 0x2040801UL;
                temp &= 0xBFEF7FDFU;
                uint eax_ = (uint)(temp * edi);
                uint edx_ = (uint)((temp * edi) >> 32);
                if (edx_ != 0) eax_ = eax_ + 1;
                temp = (ulong)eax_ + edx_;
                eax_ = (uint)temp;
                uint CF = (uint)(temp >> 32);
                if (CF != 0) eax_ = eax_ + 1;
                eax = eax + edi;
                eax |= 0x804021;
                eax &= 0x7DFEFBFF;
                edi = eax_;
                temp = (ulong)ebp * eax;
                eax_ = (uint)temp;
                uint ebp_ = (uint)(temp >> 32);
                // Doubles the high half of ebp times eax; a carry out of the doubling adds 1 to
                // the low half, and a carry out of the final add adds 2.
                temp = (ulong)ebp_ + ebp_;
                ebp_ = (uint)temp;
                CF = (uint)(temp >> 32);
                if (CF != 0)
                {
                    eax_ = eax_ + 1;
                }
                temp = (ulong)eax_ + ebp_;
                eax_ = (uint)temp;
                CF = (uint)(temp >> 32);
                if (CF != 0)
                {
                    eax_ = eax_ + 2;
                }
                ebp = eax_;
            }
            // The ID is the XOR of the two running values after the last round.
            lHash = edi ^ ebp;
            return lHash;
        }
    }
}
