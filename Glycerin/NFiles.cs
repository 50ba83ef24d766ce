/*
 * Models an extracted file tree: NFile holds a name, bytes and a single parent, and NDirectory
 * adds a child list plus fields read from an 8-byte directory table entry. Paths are built by
 * joining names with '/' up the parent chain. Dump writes a file's bytes to that path under a
 * given root, after creating the parent directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Glycerin
{
    class NFile
    {
        private string name = "";
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        byte[] data;
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        NDirectory parent;
        public NDirectory Parent
        {
            get
            {
                return parent;
            }
            // Setting the same parent again does nothing; a different value, including null once a
            // parent exists, throws.
            set
            {
                if (parent == null)
                    parent = value;
                else
                    if (parent != value)
                        throw new Exception("A File cannot have two parent directories");
            }
        }

        public NFile() { }

        public NFile(string name)
        {
            this.name = name;
        }

        public void Dump(string rootDir)
        {
            if (this is NDirectory)
                throw new Exception("Will not dump directories. dump the files instead");
            // Path is appended to rootDir with no separator added. A directory made by the stream
            // constructor keeps an empty Name, so a child of it has the Path "/a.bin", and rootDir
            // "out" yields "out/a.bin".
            if (!IsContainedPath(Path))
                throw new Exception(String.Format("Invalid file path '{0:s}'", Path));
            Parent.Create(rootDir);
            BinaryWriter bw = new BinaryWriter(File.Create(rootDir + Path));
            bw.Write(data);
            bw.Flush();
            bw.Close();
        }

        private static bool IsContainedPath(string path)
        {
            foreach (string part in path.Split('/', '\\'))
                if (part.IndexOf("..") >= 0 && part.Trim(' ', '.').Length == 0)
                    return false;
            return true;
        }

        public string Path
        {
            get
            {
                if (Parent != null)
                {
                    return String.Format("{0:s}/{1:s}", Parent.Path, Name);
                }
                else
                    return Name;
            }
        }

    }

    class NDirectory : NFile
    {
        private int dirNum;
        public int DirNum
        {
            get { return dirNum; }
        }
        
        private uint dirContentsOffset;
        public uint DirContentsOffset
        {
            get { return dirContentsOffset; }
        }
        
        private int idxFirstFilePosInFAT;
        public int IdxFirstFilePosInFAT
        {
            get { return idxFirstFilePosInFAT; }
        }
        
        private int parentNum;
        public int ParentNum
        {
            get { return parentNum; }
        }
        
        List<NFile> contents;
        public List<NFile> Contents
        {
            get { return contents; }
        }

        /// <summary>
        /// Links the child both ways; Path and Dump need the Parent it sets.
        /// </summary>
        public void Add(NFile file)
        {
            contents.Add(file);
            file.Parent = this;
        }

        public NDirectory(BinaryReader stream, int num)
        {
            dirContentsOffset = stream.ReadUInt32();
            idxFirstFilePosInFAT = stream.ReadUInt16();
            parentNum = stream.ReadUInt16();
            // Clears the top four bits when any of them is set; e.g. 0xF001 becomes 0x001.
            if ((parentNum & 0xF000) > 0)
                parentNum &= 0x0FFF;
            contents = new List<NFile>();
            this.dirNum = num;
        }


        /// <summary>
        /// Depth-first search of this subtree by directory number, stopping at the first match;
        /// returns null when nothing matches.
        /// </summary>
        public NDirectory getDirectory(int num)
        {
            if (dirNum == num)
                return this;
            NDirectory dir = null;
            for (int i = 0; i < Contents.Count && dir == null; i++)
                if (Contents[i] is NDirectory)
                    dir = ((NDirectory)Contents[i]).getDirectory(num);
            return dir;
        }


        public void Create(string rootDir)
        {
            // Same path-segment check as Dump, applied to the directory's own path before creating
            // it.
            foreach (string part in Path.Split('/', '\\'))
                if (part.IndexOf("..") >= 0 && part.Trim(' ', '.').Length == 0)
                    throw new Exception(String.Format("Invalid directory path '{0:s}'", Path));
            if (!Directory.Exists(rootDir + Path))
                Directory.CreateDirectory(rootDir + Path);
        }
    }
}
