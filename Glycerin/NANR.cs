/*
 * Parses an animation file. After the base header it reads an animation-bank section, then,
 * depending on SectionCount, a label section and a section holding one value. The bank reads in
 * three passes: every animation header, then each animation's frame references, then the frame
 * records those references point to. The layout of each record depends on the animation's data
 * type. Frame records expose a frame index, x/y displacement and four raw transform words, with
 * defaults for types that store none.
 */
using System;
using System.IO;

namespace Glycerin
{
    public class NANR : NitroFile
    {
        ABNK abnk;
        public ABNK Abnk
        {
            get { return abnk; }
        }

        LABL labl;
        public LABL Labl
        {
            get { return labl; }
        }

        UEXT uext;
        public UEXT Uext
        {
            get { return uext; }
        }

        public NANR(BinaryReader reader)
            : base(reader, "RNAN")
        {
            long pos = reader.BaseStream.Position;
            abnk = new ABNK(reader);
            // Bank parsing leaves the reader at the last frame it read, not at the section end, so
            // this skips ahead by the bank's declared size.
            reader.BaseStream.Position = pos + abnk.SectionSize;

            // The label and extra sections are read in sequence with no repositioning here, since
            // each constructor moves the reader to its own section end.
            if (SectionCount >= 2)
            {
                labl = new LABL(reader);

                if (SectionCount >= 3)
                    uext = new UEXT(reader);
            }
        }

        public class ABNK : NitroSection
        {

            public ABNK(BinaryReader reader)
                : base(reader, "KNBA")
            {
                // All three offsets below count from this position, just after the section header.
                long pos = reader.BaseStream.Position;
                int NumAnimations = reader.ReadUInt16();
                // Two bytes after the count are skipped unread.
                reader.ReadUInt16();
                animations = new Animation[NumAnimations];

                uint FirstAnimOffset = reader.ReadUInt32();
                uint FirstFrameRefsOffset = reader.ReadUInt32();
                uint FirstDataOffset = reader.ReadUInt32();
                reader.BaseStream.Position = pos + FirstAnimOffset;

                // Headers are read back to back, starting at the first animation offset.
                for (int i = 0; i < NumAnimations; i++)
                    animations[i] = new Animation(reader);

                long firstFrameRefPos = pos + FirstFrameRefsOffset;
                // References need every header's FirstRefOffset, so this pass must follow the
                // header pass.
                for (int i = 0; i < NumAnimations; i++)
                {
                    reader.BaseStream.Position = firstFrameRefPos + animations[i].FirstRefOffset;
                    animations[i].FillReferences(reader);
                }

                long firstDatPos = pos + FirstDataOffset;
                // Every animation starts from the same data base; each FrameRef offset is relative
                // to it, so positions differ per frame, not per animation.
                for (int i = 0; i < NumAnimations; i++)
                {
                    reader.BaseStream.Position = firstDatPos;
                    animations[i].FillFrames(reader);
                }
            }

            /// <summary>
            /// One animation's header, plus the frame references and frames filled in by the bank's
            /// later passes; FillReferences must run before FillFrames, which reads frameRefs.
            /// </summary>
            public class Animation
            {
                int nFrames;
                ushort dataType;
                ushort unknown1;
                uint unknown2;
                uint firstRefOffset;
                public uint FirstRefOffset
                {
                    get { return firstRefOffset; }
                }

                FrameRef[] frameRefs;
                FrameData[] frames;

                /// <summary>
                /// Reads a 16-byte header: the frame count, the data type, two values checked
                /// against expected constants, and the offset of this animation's first frame
                /// reference.
                /// </summary>
                public Animation(BinaryReader reader)
                {
                    nFrames = reader.ReadInt32();
                    dataType = reader.ReadUInt16();
                    Utils.AssertIDE(dataType <= 2, "Unknown animation data type " + dataType);
                    unknown1 = reader.ReadUInt16();
                    Utils.AssertIDE(unknown1 == 1, "Unknown value 1 is not 1 but {0:X}", unknown1);
                    unknown2 = reader.ReadUInt32();
                    Utils.AssertIDE(unknown2 == 2, "Unknown value 2 is not 2 but {0:X}", unknown2);
                    firstRefOffset = reader.ReadUInt32();
                    // Sized now and filled by FillReferences; a zero frame count leaves both
                    // arrays empty.
                    frameRefs = new FrameRef[nFrames];
                }

                public void FillReferences(BinaryReader reader)
                {
                    for (int i = 0; i < nFrames; i++)
                        frameRefs[i] = new FrameRef(reader);
                }


                public void FillFrames(BinaryReader reader)
                {
                    frames = new FrameData[nFrames];
                    // The caller positions the reader at the shared data base before each call.
                    long basePos = reader.BaseStream.Position;    

                    for (int i = 0; i < nFrames; i++)
                    {
                        reader.BaseStream.Position = basePos + frameRefs[i].FrameDataOffset;
                        // The data type picks the record layout: type 0 reads 4 bytes, type 1
                        // reads 16 and type 2 reads 8.
                        switch (dataType)
                        {
                            case 0:
                                frames[i] = new FrameData0(reader);
                                break;
                            case 1:
                                frames[i] = new FrameData1(reader);
                                break;
                            case 2:
                                frames[i] = new FrameData2(reader);
                                break;
                        }
                        // Each decoded frame is written to the log as it is read.
                        Logger.LogLine(frames[i].ToString());
                    }

                }

                public override string ToString()
                {
                    return String.Format("Anim: #0x{0:x}, type {1:x}, u1:{2:x}, u2:{3:x}, offset:0x{4:X}",
                        nFrames, dataType, unknown1, unknown2, firstRefOffset);
                }

            }

            /// <summary>
            /// An 8-byte entry: a 32-bit data offset, an unused 16-bit value, and a 16-bit word
            /// checked against 0xBEEF.
            /// </summary>
            public class FrameRef
            {
                uint frameDataOffset;
                public uint FrameDataOffset
                {
                    get { return frameDataOffset; }
                }

                ushort unknown;
                ushort beef;

                public FrameRef(BinaryReader reader)
                {
                    frameDataOffset = reader.ReadUInt32();
                    unknown = reader.ReadUInt16();
                    beef = reader.ReadUInt16();
                    Utils.AssertIDE(beef == 0xBEEF, "BEEF constant is not BEEF but 0x{0:X}", beef);
                }
            }

            /// <summary>
            /// Base for frame records. It reads the 16-bit frame index that starts every layout and
            /// derives float transform values from the raw words via Utils.ShortToV16.
            /// </summary>
            abstract public class FrameData
            {
                ushort frameIdx;
                public ushort FrameIdx
                {
                    get { return frameIdx; }
                }

                /// <summary>
                /// These defaults apply to layouts that store no transform; only FrameData1
                /// overrides them.
                /// </summary>
                public virtual ushort RawXShear
                {
                    get { return 0; }
                }
                public virtual ushort RawXScale
                {
                    get { return 0x1000; }
                }
                public virtual ushort RawYShear
                {
                    get { return 0; }
                }
                public virtual ushort RawYScale
                {
                    get { return 0x1000; }
                }

                public abstract short XDisplacement { get; }
                public abstract short YDisplacement { get; }

                public float XShear
                {
                    get { return Utils.ShortToV16(RawXShear); }
                }
                public float XScale
                {
                    get { return Utils.ShortToV16(RawXScale); }
                }
                public float YShear
                {
                    get { return Utils.ShortToV16(RawYShear); }
                }
                public float YScale
                {
                    get { return Utils.ShortToV16(RawYScale); }
                }

                protected byte[] data;

                protected FrameData(BinaryReader reader)
                {
                    frameIdx = reader.ReadUInt16();
                }

                public override string ToString()
                {
                    // base.ToString() yields the runtime type name, so the log shows which layout
                    // was decoded.
                    string s = base.ToString() + ": ";
                    s += frameIdx.ToString("X4") + " ";
                    return s;

                }
            }

            /// <summary>
            /// Layout 0: the frame index and one more 16-bit word, with no displacement or
            /// transform.
            /// </summary>
            public class FrameData0 : FrameData
            {
                public override short XDisplacement
                {
                    get { return 0; }
                }

                public override short YDisplacement
                {
                    get { return 0; }
                }

                ushort garbage;

                public FrameData0(BinaryReader reader)
                    : base(reader)
                {
                    garbage = reader.ReadUInt16();
                }

                public override string ToString()
                {
                    string s = base.ToString();
                    s += garbage.ToString("X4");
                    return s;
                }
            }

            /// <summary>
            /// Layout 1: the frame index, five 16-bit transform words and a signed x/y
            /// displacement.
            /// </summary>
            public class FrameData1 : FrameData
            {
                ushort[] transform;

                short xdisp;
                short ydisp;

                public override short XDisplacement
                {
                    get { return xdisp; }
                }

                public override short YDisplacement
                {
                    get { return ydisp; }
                }

                public override ushort RawXShear
                {
                    get { return transform[0]; }
                }
                public override ushort RawXScale
                {
                    get { return transform[1]; }
                }
                public override ushort RawYShear
                {
                    get { return transform[2]; }
                }
                public override ushort RawYScale
                {
                    get { return transform[3]; }
                }

                public FrameData1(BinaryReader reader)
                    : base(reader)
                {
                    transform = new ushort[5];
                    // All five words are read so the displacement that follows is found, but only
                    // the first four back the raw properties; the fifth appears only in ToString.
                    for (int i = 0; i < 5; i++)
                        transform[i] = reader.ReadUInt16();
                    xdisp = reader.ReadInt16();
                    ydisp = reader.ReadInt16();                
                }

                public override string ToString()
                {
                    string s = base.ToString() + "| ";
                    for (int i = 0; i < transform.Length; i++)
                        s += transform[i].ToString("X4") + " ";
                    s += String.Format("{0,4:G} {1,4:G}", xdisp, ydisp);
                    s += String.Format("  ({0:g} | {1:g} | {2:g} | {3:g} | {4:g})",
                        Utils.ShortToV16(transform[0]), Utils.ShortToV16(transform[1]),
                        Utils.ShortToV16(transform[2]), Utils.ShortToV16(transform[3]),
                        Utils.ShortToV16(transform[4]));
                    return s;
                }
            }

            /// <summary>
            /// Layout 2: the frame index, a word checked against 0xBEEF, then a signed x/y
            /// displacement; the transforms keep the base defaults.
            /// </summary>
            public class FrameData2 : FrameData
            {
                ushort beef;
                short xdisp;
                short ydisp;

                public override short XDisplacement
                {
                    get { return xdisp; }
                }

                public override short YDisplacement
                {
                    get { return ydisp; }
                }

                public FrameData2(BinaryReader reader)
                    : base(reader)
                {
                    beef = reader.ReadUInt16();
                    xdisp = reader.ReadInt16();
                    ydisp = reader.ReadInt16();
                    // The check runs after all fields are read, so the stream has already moved
                    // past the record.
                    Utils.AssertIDE(beef == 0xBEEF, "Unknown second WORD BEEF in Frame data type 2; {0:X4}", beef);
                }

                public override string ToString()
                {
                    string s = base.ToString();
                    s += String.Format("{0:X4} {1,4:G} {2,4:G}", beef, xdisp, ydisp);
                    return s;
                }
            }

            /// <summary>
            /// Filled by the ABNK constructor and not exposed outside the bank.
            /// </summary>
            Animation[] animations;
        }
    }

}
