// Stand-in for CASCLibNET (C++/CLI wrapper over the native CascLib, D2R CASC storage): the storage holds no file here,
// so D2Database.LoadFile finds D2R files only in a folder of extracted (loose) files.
using System;
using System.IO;

namespace CASCLibNET
{
    public class CASCStorage : IDisposable
    {
        public CASCStorage(string path) { }
        public string[] Files { get; } = new string[0];
        public Stream OpenFile(string fileName) { throw new FileNotFoundException(fileName); }
        public void Dispose() { }
    }
}
