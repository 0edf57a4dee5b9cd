/*
 * Binary layouts of the archive header and each 16-byte index entry.
 */
namespace WDFExtracter
{
    struct FileHeader
    {
        public int Identifier;
        public int Count;
        public int DataStore;
    }

    struct FileData
    {
        public uint UniqueID;
        public int Offset;
        public int Size;
        public int Unknown;
    }
}
