// Stand-in for StormLibSharp (managed wrapper over the native StormLib.dll, MPQ archives): no archive holds any file here,
// so D2Database.LoadFile finds game files only in a folder of extracted (loose) files.
using System;
using System.IO;

namespace StormLibSharp
{
    public class MpqArchive : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored here; StormLibSharp opens the archive in this constructor and
        /// throws when it cannot.
        /// </summary>
        public MpqArchive(string filePath, FileAccess accessType) { }
        public bool HasFile(string fileToFind) { return false; }
        public MpqFileStream OpenFile(string fileName) { throw new FileNotFoundException(fileName); }
        public void Dispose() { }
    }

    public class MpqFileStream : MemoryStream
    {
    }
}
